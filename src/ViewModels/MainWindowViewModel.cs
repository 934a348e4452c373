/*
 * Holds the main window's state: the open secret vault, the observable flags that drive run
 * buttons and progress, app-level language and vault settings, a per-target cache of simulation
 * results, and the command properties bound by the view. Run state comes from two inputs, IsBusy
 * and CurrentRunKind, and the per-kind flags, summaries, labels and tooltips are computed from
 * them. NotifyRunStateChanged then pushes those computed values to the view and makes the listed
 * commands re-check whether they can run. The vault lives in a single field and is replaced only
 * after a new store is ready, with DisposeVault releasing the old one. Settings changes are saved
 * in the background, and failures are logged rather than thrown.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

using Ixtatra.App.Localization;
using Ixtatra.App.Services;
using Ixtatra.App.Views;
using Ixtatra.Core;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Secrets;
using Ixtatra.Infrastructure.Configuration;
using Ixtatra.Infrastructure.Scanning;
using Ixtatra.Infrastructure.Secrets;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable, IRowExclusionMenu
{
    // ---- vault / state -----------------------------------------------------

    private ISecretStore? _vault;

    private bool _vaultUnlockAttempted;

    private readonly AvaloniaConflictPrompt _conflictPrompt;

    /// <summary>Owner window for the password prompts.</summary>
    private Window? _ownerWindow;

    private CancellationTokenSource? _cts;
    private JobEditorViewModel? _subscribedJob;

    // ---- observable state --------------------------------------------------

    [ObservableProperty] private JobEditorViewModel? _selectedJob;
    [ObservableProperty] private TargetEditorViewModel? _selectedTarget;
    [ObservableProperty] private TargetEditorViewModel? _restoreFromTarget;
    [ObservableProperty] private int _selectedMainTabIndex;

    [ObservableProperty] private bool _hasManifestWarning;

    [ObservableProperty] private double _progressFraction;

    /// <summary>Which run-type button was pressed — drives the Is…Running flags.</summary>
    [ObservableProperty] private RunKind _currentRunKind;

    /// <summary>
    /// Chosen vault kind, which may be Auto; SelectedVaultOption and VaultStatusText both read it.
    /// </summary>
    [ObservableProperty] private VaultKind _vaultKindSetting;

    private DateTime? _runStartedAt;
    private long _lastBytesProcessed;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasDiff;
    [ObservableProperty] private bool _hasUnsavedChanges;

    /// <summary>
    /// While true, MarkDirty is a no-op, so HasUnsavedChanges keeps whatever value it already had.
    /// </summary>
    private bool _suppressDirty;

    [ObservableProperty] private TargetDiffViewModel? _selectedTargetDiff;
    [ObservableProperty] private bool _isDiffFilterRowVisible;

    private bool _applyingLoadedSettings;

    [ObservableProperty] private bool _isSidebarCollapsed;
    [ObservableProperty] private bool _isSimulatePaneCollapsed;

    /// <summary>
    /// True once work has started but no progress has been reported: busy with ProgressFraction 0
    /// gives true, and busy at 0.25 gives false. These computed flags get change notifications only
    /// through NotifyRunStateChanged.
    /// </summary>
    public bool IsScanning   => IsBusy && ProgressFraction <= 0;
    public bool IsSimulateRunning => IsBusy && CurrentRunKind == RunKind.Simulate;
    public bool IsBackupRunning   => IsBusy && CurrentRunKind == RunKind.Backup;
    public bool IsRestoreRunning  => IsBusy && CurrentRunKind == RunKind.Restore;
    public bool IsCleanupRunning  => IsBusy && CurrentRunKind == RunKind.Cleanup;

    /// <summary>
    /// The computed flags, labels and tooltips have no backing fields, so nothing raises their
    /// change events automatically; this method raises them by hand and then makes the listed
    /// commands re-query CanExecute. Commands not in the array, such as the toggles and log
    /// commands, are not re-queried here.
    /// </summary>
    private void NotifyRunStateChanged()
    {
        OnPropertyChanged(nameof(IsScanning));
        OnPropertyChanged(nameof(IsSimulateRunning));
        OnPropertyChanged(nameof(IsBackupRunning));
        OnPropertyChanged(nameof(IsRestoreRunning));
        OnPropertyChanged(nameof(IsCleanupRunning));
        OnPropertyChanged(nameof(HasLastBackupSummary));
        OnPropertyChanged(nameof(HasLastRestoreSummary));
        OnPropertyChanged(nameof(HasCleanupSummary));
        OnPropertyChanged(nameof(SimulateButtonLabel));
        OnPropertyChanged(nameof(BackupButtonLabel));
        OnPropertyChanged(nameof(RestoreButtonLabel));
        OnPropertyChanged(nameof(CleanupButtonLabel));
        OnPropertyChanged(nameof(SimulateButtonTooltip));
        OnPropertyChanged(nameof(BackupButtonTooltip));
        OnPropertyChanged(nameof(RestoreButtonTooltip));
        OnPropertyChanged(nameof(CleanupButtonTooltip));
        // The array is built on each call from the command properties, so this must run only after
        // the constructor has assigned them.
        foreach (var command in new IRelayCommand[]
                 {
                     NewJobCommand, DeleteJobCommand, DuplicateJobCommand, SaveJobsCommand,
                     ExportJobsCommand, ImportJobsCommand, AddTargetCommand, RemoveTargetCommand,
                     SimulateCommand, ForcePhysicalScanCommand, RepairTargetCommand, RunBackupCommand,
                     RunRestoreCommand, CleanupCommand, ForceRescanCommand, OpenExclusionEditorCommand,
                     DirectSimulateCommand, DirectBackupCommand,
                 })
        {
            command.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The cleanup summary stays hidden while a cleanup is running, even if an older summary text
    /// is still present.
    /// </summary>
    public bool HasCleanupSummary => !IsCleanupRunning && !string.IsNullOrEmpty(CleanupSummary);

    // ---- language / vault settings -----------------------------------------

    public LanguageOption? SelectedLanguageOption
    {
        // Returns null when no option matches the current language setting.
        get => LanguageOptions.FirstOrDefault(o => o.Kind == _appSettings.Language);
        set
        {
            // Re-selecting the current language, or clearing the selection, neither rewrites the
            // settings nor saves them.
            if (value is null || value.Kind == _appSettings.Language) return;
            // The settings record is replaced with a modified copy rather than mutated.
            _appSettings = _appSettings with { Language = value.Kind };
            OnPropertyChanged(nameof(SelectedLanguageOption));
            OnPropertyChanged(nameof(LanguageRestartHint));
            // The save is not awaited, so the setter returns before it finishes;
            // SaveAppSettingsAsync logs its own failures.
            _ = SaveAppSettingsAsync();
        }
    }

    public string LanguageRestartHint => Strings.Get("Lang_RestartHint");

    public VaultKindOption? SelectedVaultOption
    {
        get => VaultOptions.FirstOrDefault(o => o.Kind == VaultKindSetting);
        set
        {
            // Assigns only on a real change, so selecting the same kind again raises no
            // notification.
            if (value is not null && value.Kind != VaultKindSetting)
                VaultKindSetting = value.Kind;
        }
    }

    public string VaultStatusText
    {
        get
        {
            var resolved = ResolveVaultKind(VaultKindSetting);
            // The resolved kind is shown only for Auto; an explicit choice leaves this part empty.
            string resolvedPart = VaultKindSetting == VaultKind.Auto
                ? Strings.Format("Vault_StatusResolvedFormat", resolved)
                : "";
            // Status depends only on whether a store is held, not on the kind; for example, Auto
            // with no open vault shows the uninitialized text plus the resolved part.
            string state = _vault is null
                ? Strings.Get("Vault_StatusUninitialized")
                : Strings.Get("Vault_StatusActive");
            return Strings.Format("Vault_StatusFormat", state, resolvedPart);
        }
    }

    /// <summary>
    /// Only stores that implement IDisposable are disposed. A failing Dispose is logged, not
    /// rethrown, and the field is cleared either way. This method raises no change notification for
    /// VaultStatusText, so callers must do that.
    /// </summary>
    private void DisposeVault()
    {
        if (_vault is IDisposable disposable)
        {
            try
            {
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                Log(Strings.Format("Log_VaultDisposeFormat", ex.Message));
            }
        }
        _vault = null;
    }

    public void Dispose() => DisposeVault();

    /// <summary>
    /// CancellationToken.None means the save is never cancelled; any exception ends up in the log.
    /// </summary>
    private async Task SaveAppSettingsAsync()
    {
        try
        {
            await _appSettingsStore.SaveAsync(_appSettings, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log(Strings.Format("Log_AppSettingsSaveFailedFormat", ex.Message));
        }
    }

    /// <summary>
    /// Does nothing without an owner window for the prompts, and applies only when the vault kind
    /// resolves to master password.
    /// </summary>
    private async Task ChangeMasterPasswordAsync()
    {
        if (_ownerWindow is null) return;

        if (ResolveVaultKind(VaultKindSetting) != VaultKind.MasterPassword)
        {
            Log(Strings.Get("Log_VaultMpwOnly"));
            return;
        }

        // With no vault file yet, this is a first-time setup: a password is asked for once and a
        // new vault is created.
        if (!File.Exists(MasterVaultPath))
        {
            var initialPassword = await PasswordPromptWindow.ShowSetupAsync(_ownerWindow);
            // A null result means the prompt was cancelled; the current vault is left unchanged.
            if (initialPassword is null) return;
            DisposeVault();
            _vault = await MasterPasswordSecretStore.CreateAsync(MasterVaultPath, initialPassword, CancellationToken.None);
            OnPropertyChanged(nameof(VaultStatusText));
            Log(Strings.Get("Log_VaultCreated"));
            return;
        }

        // Otherwise the existing vault must first be unlocked with the current password, as a
        // separate store alongside _vault.
        var currentPassword = await PasswordPromptWindow.ShowUnlockAsync(_ownerWindow, Strings.Get("Pw_LabelCurrent"));
        if (currentPassword is null) return;

        MasterPasswordSecretStore store;
        try
        {
            store = await MasterPasswordSecretStore.UnlockAsync(MasterVaultPath, currentPassword, CancellationToken.None);
        }
        catch (UnauthorizedAccessException)
        {
            Log(Strings.Get("Log_VaultMpwWrong"));
            return;
        }

        var newPassword = await PasswordPromptWindow.ShowSetupAsync(_ownerWindow);
        // Cancelling at the new-password step disposes the temporary store, since it was never
        // adopted.
        if (newPassword is null)
        {
            store.Dispose();
            return;
        }

        // If the change fails, the temporary store is disposed and the exception rethrown, leaving
        // _vault as it was.
        try { await store.ChangeMasterPasswordAsync(newPassword, CancellationToken.None); }
        catch { store.Dispose(); throw; }
        // The held vault is swapped only after the password change succeeded.
        DisposeVault();
        _vault = store;
        OnPropertyChanged(nameof(VaultStatusText));
        Log(Strings.Get("Log_VaultMpwChanged"));
    }

    /// <summary>
    /// As with cleanup, each summary is hidden while a run of its own kind is in progress.
    /// </summary>
    public bool HasLastBackupSummary => !IsBackupRunning && !string.IsNullOrEmpty(LastBackupSummary);
    public bool HasLastRestoreSummary => !IsRestoreRunning && !string.IsNullOrEmpty(LastRestoreSummary);

    private void MarkDirty()
    {
        if (_suppressDirty) return;
        // Setting the flag only when it is false avoids redundant change notifications.
        if (!HasUnsavedChanges) HasUnsavedChanges = true;
    }

    public bool HasSimulateError => !string.IsNullOrEmpty(SimulateError);

    public bool HasBackupError => !string.IsNullOrEmpty(BackupError);

    public bool HasReuseHint => !string.IsNullOrEmpty(ReuseHint);

    // ---- config-file location ----------------------------------------------

    public static string JobsPathDisplay => JobsPath;

    /// <summary>
    /// The tooltip embeds the full jobs file path.
    /// </summary>
    public static string ConfigLocationTooltip =>
        Strings.Format("Toolbar_ConfigLocation_TooltipFormat", JobsPath);

    /// <summary>Opens the config folder in the OS's file manager.</summary>
    private void OpenConfigFolder()
    {
        try
        {
            // Ensures the folder exists before the shell is asked to open it; nothing happens if
            // it already exists.
            Directory.CreateDirectory(AppPaths.ConfigDir);
            // Shell execution opens the directory with the system's file manager. The using block
            // releases only the returned Process handle (null is allowed), not the window that was
            // opened.
            using (Process.Start(new ProcessStartInfo { FileName = AppPaths.ConfigDir, UseShellExecute = true }))
            {
            }
        }
        catch (Exception ex)
        {
            // Errors from creating or opening the folder are logged rather than thrown.
            Log(Strings.Format("Log_OpenFolderFailedFormat", AppPaths.ConfigDir, ex.Message));
        }
    }

    public static string AppName => "Ixtatra";
    public static string Version => VersionInfo.Version;
    public static string Author => "Jordan Miller";
    public static string WebsiteUrl => "https://jordanmiller.example";
    /// <summary>
    /// The year comes from the local clock each time the property is read.
    /// </summary>
    public static string Copyright => $"© {DateTime.Now.Year} Jordan Miller";

    // ---- per-session simulation cache --------------------------------------

    /// <summary>Drops any memory of scan results + grid instances.</summary>
    private void InvalidateSimulationCache()
    {
        // Returns early when nothing is cached and the hint is empty, so no needless ReuseHint
        // change notification is raised.
        if (_simDiffCache.IsEmpty && _simGridByTarget.Count == 0 && ReuseHint.Length == 0) return;
        _simDiffCache.Clear();
        _simGridByTarget.Clear();
        ReuseHint = "";
    }

    /// <summary>
    /// Returns the cached diff only while it is younger than SimulationReuseWindow; for example,
    /// with a two-minute window, a 90-second-old entry is returned and a three-minute-old one gives
    /// null. A stale entry is not removed, and age still reports its real age. When no entry
    /// exists, age is zero.
    /// </summary>
    private DiffResult? TryGetCachedDiff(Guid targetId, out TimeSpan age)
    {
        age = default;
        if (!_simDiffCache.TryGetValue(targetId, out var cached)) return null;
        age = DateTime.UtcNow - cached.ComputedUtc;
        return age <= SimulationReuseWindow ? cached.Diff : null;
    }

    /// <summary>
    /// Both values read Failures.Count.
    /// </summary>
    public bool HasFailures => Failures.Count > 0;
    public string FailuresHeader =>
        Strings.Format("Backup_Header_FailuresFormat", Failures.Count);

    // ---- commands ----------------------------------------------------------

    public IRelayCommand NewJobCommand { get; }
    public IRelayCommand DeleteJobCommand { get; }
    public IRelayCommand DuplicateJobCommand { get; }
    public IRelayCommand SaveJobsCommand { get; }
    public IRelayCommand ExportJobsCommand { get; }
    public IRelayCommand ImportJobsCommand { get; }
    public IRelayCommand AddTargetCommand { get; }
    public IRelayCommand RemoveTargetCommand { get; }
    public IRelayCommand SimulateCommand { get; }
    public IRelayCommand ForcePhysicalScanCommand { get; }
    public IRelayCommand<object> RepairTargetCommand { get; }
    public IRelayCommand RunBackupCommand { get; }
    public IRelayCommand RunRestoreCommand { get; }
    public IRelayCommand CleanupCommand { get; }
    public IAsyncRelayCommand ChangeMasterPasswordCommand { get; }
    public IRelayCommand ToggleSidebarCommand { get; }
    public IRelayCommand ToggleSimulatePaneCommand { get; }
    public IRelayCommand ToggleDiffFilterRowCommand { get; }
    public IRelayCommand ForceRescanCommand { get; }
    public IRelayCommand ShowLogCommand { get; }
    public IAsyncRelayCommand ShowAboutCommand { get; }
    public IAsyncRelayCommand ShowWhatsNewCommand { get; }
    public IRelayCommand ClearLogCommand { get; }
    public IRelayCommand OpenConfigFolderCommand { get; }
    /// <summary>
    /// The exclusion commands take the clicked diff row as their parameter.
    /// </summary>
    public IRelayCommand<DiffItemViewModel> ExcludeFileCommand { get; }
    public IRelayCommand<DiffItemViewModel> ExcludeFolderCommand { get; }
    public IRelayCommand<DiffItemViewModel> ExcludeParentFolderCommand { get; }
    public IRelayCommand<DiffItemViewModel> ExcludePatternCommand { get; }
    public IRelayCommand OpenExclusionEditorCommand { get; }
    /// <summary>
    /// Like the other run commands, the direct variants are re-queried by NotifyRunStateChanged.
    /// </summary>
    public IRelayCommand DirectSimulateCommand { get; }
    public IRelayCommand DirectBackupCommand { get; }
}
