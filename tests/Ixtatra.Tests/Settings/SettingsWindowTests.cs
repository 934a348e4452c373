/*
 * A single headless UI test drives the settings window end to end. Choosing a theme in the combo
 * box must update the view model and the application theme immediately, saving must write values
 * that AppSettings.Load reads back, and reset must return to the system theme and persist it. The
 * static AppSettings.FilePath is pointed at a temp folder and restored in finally, so the real
 * settings file is never touched.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Ixtatra.App.Services;
using Ixtatra.App.ViewModels;
using Ixtatra.App.Views;

namespace Ixtatra.Tests.Settings;

/// <summary>
/// The shared "App" collection keeps this test from running in parallel with other tests that use
/// the same Application instance and static settings path.
/// </summary>
[Collection("App")]
public sealed class SettingsWindowTests
{
    [AvaloniaFact] // job 18
    public void Settings_ThemeAppliesAtOnce_SavedValuesLoadAgain_ResetReturnsToSystem()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixtatra-settings-" + Guid.NewGuid().ToString("N"));
        // Kept so the finally block can restore the global path even when an assertion fails.
        var oldPath = AppSettings.FilePath;
        AppSettings.FilePath = Path.Combine(folder, "ui-settings.json");
        try
        {
            var vm = new SettingsWindowViewModel();
            var window = new SettingsWindow { DataContext = vm };
            window.Show();

            // The first combo box is the theme; its third entry is Dark.
            window.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 2;
            Assert.Equal("Dark", vm.SelectedTheme);
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);

            vm.BackupDirectory = Path.Combine(folder, "backups");
            vm.UpdatedAutomatically = true;
            vm.SaveCommand.Execute(null);
            var loaded = AppSettings.Load();
            Assert.Equal(("Dark", vm.BackupDirectory, true), (loaded.Theme, loaded.BackupDirectory, loaded.UpdatedAutomatically));

            vm.ResetCommand.Execute(null);
            Assert.Equal(ThemeVariant.Default, Application.Current.RequestedThemeVariant);
            Assert.Equal("System", AppSettings.Load().Theme);
            window.Close();
        }
        finally
        {
            AppSettings.FilePath = oldPath;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
