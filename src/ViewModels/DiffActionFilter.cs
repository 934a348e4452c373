namespace Ixtatra.App.ViewModels
{
	/// <summary>
	/// User-selectable filter of the comparison list by the per-item planned action.
	/// </summary>
	public enum DiffActionFilter
	{
		All,
		AnyChange,
		ToTarget,
		ToSource,
		Removal,
		Conflict,
		Unchanged,
		Excluded
	}
}
