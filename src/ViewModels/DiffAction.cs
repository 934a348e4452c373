namespace Ixtatra.App.ViewModels
{
	/// <summary>
	/// Planned action for one row of the comparison list.
	/// </summary>
	public enum DiffAction
	{
		CopyToTarget,
		UpdateTarget,
		RestoreToSource,
		Delete,
		Recycle,
		Conflict,
		Unchanged,
		Skipped,
		Excluded
	}
}
