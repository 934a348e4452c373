/*
 * Lists the kinds of run; None, being zero, is the default value.
 */
namespace Ixtatra.App.ViewModels
{
	public enum RunKind
	{
		None,
		Simulate,
		Backup,
		Restore,
		Cleanup
	}
}
