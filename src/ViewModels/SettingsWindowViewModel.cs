/*
 * Backs the settings window: its fields are seeded from AppSettings.Current in the constructor,
 * bound to the UI, and then written back or applied by the commands. A theme change takes effect
 * at once through the generated change hook, while the language is reloaded only on Save or Reset.
 * A subscription to the shared settings object keeps the auto-update flag and the last-check time
 * in step when they change elsewhere. It also raises the derived LastCheckDisplay so the
 * relative-time text refreshes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Ixtatra.App.Localization;
using Ixtatra.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels;

/// <summary>
/// ViewModel for the settings window.
/// </summary>
public partial class SettingsWindowViewModel : ObservableObject
{
    [ObservableProperty] private string _selectedLanguage;
    [ObservableProperty] private string _selectedTheme;
    [ObservableProperty] private string _backupDirectory;
    /// <summary>
    /// Computed once per instance from the executing assembly's version, as formatted by
    /// GetAssemblyVersion.
    /// </summary>
    [ObservableProperty] private string _appVersion = GetAssemblyVersion();

    /// <summary>
    /// Localized, populated profile name list exposed to the settings UI.
    /// </summary>
    public ObservableCollection<string> AvailableProfiles { get; } = new();

    public bool IsSystemTheme => SelectedTheme == "System";
    public bool IsLightTheme => SelectedTheme == "Light";
    public bool IsDarkTheme => SelectedTheme == "Dark";

    /// <summary>
    /// Called by the generated SelectedTheme setter after the value changes, so picking a theme
    /// restyles the whole app immediately. Any value other than Light or Dark, including System,
    /// selects the Default variant. The program start applies the saved theme the same way.
    /// </summary>
    partial void OnSelectedThemeChanged(string theme) => ApplyTheme(theme);

    public static void ApplyTheme(string theme)
    {
        if (theme == "Light")
            Application.Current!.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        else if (theme == "Dark")
            Application.Current!.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        else
            Application.Current!.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Default;
    }

    [ObservableProperty] private bool _updatedAutomatically;
    [ObservableProperty] private DateTimeOffset? _lastCheckTime;

    /// <summary>
    /// Truncates the elapsed time into whole units: 90 seconds gives 1 minute, 59 minutes stays in
    /// minutes, and 25 hours gives 1 day. Null shows a dash. The text is computed on each read, so
    /// it updates only when its change notification is raised.
    /// </summary>
    public string LastCheckDisplay
    {
        get
        {
            if (LastCheckTime == null) return "—";
            var ago = DateTimeOffset.UtcNow - LastCheckTime.Value;
            if (ago.TotalMinutes < 1) return Strings.AppearanceSettings_JustNow;
            if (ago.TotalMinutes < 60) return string.Format(Strings.AppearanceSettings_MinutesAgo, (int)ago.TotalMinutes);
            if (ago.TotalHours < 24) return string.Format(Strings.AppearanceSettings_HoursAgo, (int)ago.TotalHours);
            return string.Format(Strings.AppearanceSettings_DaysAgo, (int)ago.TotalDays);
        }
    }

    /// <summary>Opens the profile editor dialog for the selected profile.</summary>
    [RelayCommand]
    private void EditProfile()
    {
        var dialog = new Window
        {
            Title = Strings.SettingsWindow_ProfilesGroupTitle,
            Width = 400,
            Height = 250,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // ShowDialog is not awaited, so the command returns as soon as the dialog opens.
        dialog.ShowDialog(WindowService.MainWindow);
    }

    public SettingsWindowViewModel()
    {
        // Writing the backing fields directly sets the initial values without running
        // OnSelectedThemeChanged or raising notifications.
        _selectedLanguage = AppSettings.Current.Language;
        _selectedTheme = AppSettings.Current.Theme;
        _backupDirectory = AppSettings.Current.BackupDirectory;
        _updatedAutomatically = AppSettings.Current.UpdatedAutomatically;
        _lastCheckTime = AppSettings.Current.LastCheckTime;

        // Mirrors only these two settings. LastCheckDisplay is raised by hand because it is a
        // computed property that has no notification of its own.
        AppSettings.Current.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(AppSettings.UpdatedAutomatically))
                UpdatedAutomatically = AppSettings.Current.UpdatedAutomatically;
            if (e.PropertyName == nameof(AppSettings.LastCheckTime))
            {
                LastCheckTime = AppSettings.Current.LastCheckTime;
                OnPropertyChanged(nameof(LastCheckDisplay));
            }
        };
    }

    [RelayCommand]
    private void Save()
    {
        AppSettings.Current.Language = SelectedLanguage;
        AppSettings.Current.Theme = SelectedTheme;
        AppSettings.Current.BackupDirectory = BackupDirectory;
        AppSettings.Current.UpdatedAutomatically = UpdatedAutomatically;
        // The fields are copied back before saving. The language is then reloaded, with System
        // mapped to null.
        AppSettings.Save();
        // Hot reload languages
        LocalizationManager.LoadLanguage(SelectedLanguage == "System" ? null : SelectedLanguage);
    }

    [RelayCommand]
    private void Close()
    {
        WindowService.CloseCurrent();
    }

    [RelayCommand]
    private async Task BrowseBackupDirectory()
    {
        var storage = WindowService.MainWindow!.StorageProvider;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.SettingsWindow_SelectBackupDirectory,
            SuggestedStartLocation = await storage.TryGetFolderFromPathAsync(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
        });
        // The pattern match skips the assignment when the picker is cancelled.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } folder)
        {
            BackupDirectory = folder;
        }
    }

    [RelayCommand]
    private void Reset()
    {
        SelectedLanguage = "System";
        // Assigning through the property runs the theme hook, so the app returns to the Default
        // variant at once.
        SelectedTheme = "System";
        BackupDirectory = AppDomain.CurrentDomain.BaseDirectory;
        AppSettings.Current.SearchMode = SearchMode.Name;
        Save();
    }

    private static string GetAssemblyVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "?" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
