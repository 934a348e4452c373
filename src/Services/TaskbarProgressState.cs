namespace Ixtatra.App.Services
{
	/// <summary>
	/// Matches Win32 <c>TBPFLAG</c>: the state shown on the taskbar button progress bar.
	/// </summary>
	public enum TaskbarProgressState
	{
		NoProgress = 0,
		Indeterminate = 1,
		Normal = 2,
		Error = 4,
		Paused = 8
	}
}
