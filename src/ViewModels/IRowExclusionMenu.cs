using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels
{
	/// <summary>
	/// Exclusion commands shared by every comparison-row context menu: exclude the file,
	/// exclude the folder, exclude the parent folder, exclude a custom pattern,
	/// and open the exclusion editor.
	/// </summary>
	public interface IRowExclusionMenu
	{
		IRelayCommand<DiffItemViewModel> ExcludeFileCommand { get; }

		IRelayCommand<DiffItemViewModel> ExcludeFolderCommand { get; }

		IRelayCommand<DiffItemViewModel> ExcludeParentFolderCommand { get; }

		IRelayCommand<DiffItemViewModel> ExcludePatternCommand { get; }

		IRelayCommand OpenExclusionEditorCommand { get; }
	}
}
