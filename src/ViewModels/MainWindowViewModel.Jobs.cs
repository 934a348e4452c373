/*
 * Holds the main view model's services, bound collections and observable state, builds every
 * command in the constructor, and manages jobs and targets: add, delete, duplicate, save and load.
 * Handlers attached to the selected job and its targets mark the list dirty, drop cached
 * simulation results and refresh RunnabilityHint, which gates most run commands. Startup loads app
 * settings before jobs, and saving writes the job list before the remembered passwords. Run
 * commands share one cancellation source and act as cancel buttons while their own run is active.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System.Text;
using Ixtatra.App.Localization;
using Ixtatra.App.Services;
using Ixtatra.App.Views;
using Ixtatra.Core;
using Ixtatra.Core.Comparing;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Scanning;
using Ixtatra.Infrastructure.Configuration;
using Ixtatra.Infrastructure.Scanning;
using Ixtatra.Infrastructure.Storage;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtatra.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable, IRowExclusionMenu
{
    private readonly StorageProviderFactory _factory = new();
    /// <summary>
    /// Each coordinator that scans gets its own FileSystemScanner instance; all services live as
    /// long as the view model.
    /// </summary>
    private readonly DiffOrchestrator _diffOrch = new(new FileSystemScanner(), new FileComparer());
    private readonly BackupCoordinator _backupCoord = new();
    private readonly RestoreCoordinator _restoreCoord = new(new FileSystemScanner());
    private readonly PlainDuplicateCleanup _cleanup = new(new FileSystemScanner());
    private readonly SingleArchiveRunner _archiveRunner = new(new FileSystemScanner());
    private readonly JobsStore _jobsStore = new(JobsPath);
    private readonly AppSettingsStore _appSettingsStore = new(AppSettingsPath);
    /// <summary>
    /// These defaults stay in effect until TryAutoLoadJobsAsync replaces them with the stored
    /// settings, or for good if loading fails first.
    /// </summary>
    private Ixtatra.Core.Configuration.AppSettings _appSettings = new(VaultKind.Auto, LanguageSetting.Auto, false, null);
    /// <summary>
    /// Every target whose PropertyChanged currently points at OnTargetPropertyChanged, so
    /// UnsubscribeFromJob can detach each one.
    /// </summary>
    private readonly List<TargetEditorViewModel> _subscribedTargets = [];

    public ObservableCollection<JobEditorViewModel> Jobs { get; } = [];
    public ObservableCollection<string> LogLines { get; } = [];
    public ObservableCollection<FailureItemViewModel> Failures { get; } = [];
    public ObservableCollection<DiffSummary> DiffSummaries { get; } = [];
    public StatusViewModel Status { get; } = new();

    [ObservableProperty] private string _restoreToPath = "";
    [ObservableProperty] private bool _restoreIncremental = true;
    [ObservableProperty] private string _manifestWarning = "";
    [ObservableProperty] private string _statusText = Strings.Get("StatusBar_Ready");
    [ObservableProperty] private string _progressLabel = "";
    [ObservableProperty] private string _etaLabel = "";
    [ObservableProperty] private string _currentOperationPath = "";
    [ObservableProperty] private string _lastBackupSummary = "";
    [ObservableProperty] private string _lastRestoreSummary = "";
    [ObservableProperty] private string _cleanupSummary = "";

    public VaultKind[] VaultKinds { get; } = Enum.GetValues<VaultKind>();

    /// <summary>
    /// Labels and descriptions are looked up once, when the view model is constructed.
    /// </summary>
    public IReadOnlyList<VaultKindOption> VaultOptions { get; } =
    [
        new(VaultKind.Auto,
            Strings.Get("Vault_Auto_Label"),
            Strings.Get("Vault_Auto_Description")),
        new(VaultKind.Dpapi,
            Strings.Get("Vault_Dpapi_Label"),
            Strings.Get("Vault_Dpapi_Description")),
        new(VaultKind.MasterPassword,
            Strings.Get("Vault_MasterPw_Label"),
            Strings.Get("Vault_MasterPw_Description")),
        new(VaultKind.InMemoryOnly,
            Strings.Get("Vault_None_Label"),
            Strings.Get("Vault_None_Description"))
    ];

    public IReadOnlyList<LanguageOption> LanguageOptions { get; } =
    [
        new(LanguageSetting.Auto,
            Strings.Get("Lang_Auto_Label"),
            Strings.Get("Lang_Auto_Description")),
        new(LanguageSetting.German,
            Strings.Get("Lang_De_Label"),
            Strings.Get("Lang_De_Description")),
        new(LanguageSetting.English,
            Strings.Get("Lang_En_Label"),
            Strings.Get("Lang_En_Description"))
    ];

    /// <summary>
    /// MinValue makes the first progress update compute an ETA straight away.
    /// </summary>
    private DateTime _lastEtaUpdate = DateTime.MinValue;

    [ObservableProperty] private string _diffScanStatus = "";

    public ObservableCollection<TargetDiffViewModel> TargetDiffs { get; } = [];

    // Per-target diff results and grids, keyed by target id.
    private readonly ConcurrentDictionary<Guid, CachedDiff> _simDiffCache = new();
    /// <summary>
    /// Grid view models per target id, paired with the diff results cached in _simDiffCache.
    /// </summary>
    private readonly Dictionary<Guid, TargetDiffViewModel> _simGridByTarget = [];

    [ObservableProperty] private string _simulateError = "";
    [ObservableProperty] private string _backupError = "";
    [ObservableProperty] private string _reuseHint = "";

    public MainWindowViewModel()
    {
        // The owner window is read through a lambda because it is only set later by
        // SetOwnerWindow.
        _conflictPrompt = new AvaloniaConflictPrompt(() => _ownerWindow);
        NewJobCommand = new RelayCommand(NewJob);
        DeleteJobCommand = new RelayCommand(DeleteJob, () => SelectedJob is not null && !IsBusy);
        DuplicateJobCommand = new RelayCommand(DuplicateJob, () => SelectedJob is not null && !IsBusy);
        SaveJobsCommand = new AsyncRelayCommand(SaveJobsAsync, () => !IsBusy);
        ExportJobsCommand = new AsyncRelayCommand(ExportJobsAsync, () => !IsBusy && Jobs.Count > 0);
        ImportJobsCommand = new AsyncRelayCommand(ImportJobsAsync, () => !IsBusy);
        AddTargetCommand = new RelayCommand(AddTarget, () => SelectedJob is not null && !IsBusy);
        RemoveTargetCommand = new RelayCommand(RemoveTarget, () => SelectedJob is not null && SelectedTarget is not null && !IsBusy);

        // Each run command stays enabled while its own run is active, so the same button cancels
        // through RunOrCancel. Otherwise it needs the view model to be idle and RunnabilityHint to
        // be empty.
        SimulateCommand = new RelayCommand(() => RunOrCancel(IsSimulateRunning, () => SimulateAsync(false, null)),
                                           () => IsSimulateRunning || (!IsBusy && CanRunJob()));
        ForcePhysicalScanCommand = new RelayCommand(() => RunOrCancel(IsSimulateRunning, () => SimulateAsync(true, null)),
                                                    () => IsSimulateRunning || (!IsBusy && CanRunJob()));
        RepairTargetCommand = new RelayCommand<object?>(RepairTarget,
                                                       _ => IsSimulateRunning || (!IsBusy && CanRunJob()));
        RunBackupCommand = new RelayCommand(() => RunOrCancel(IsBackupRunning, RunBackupAsync),
                                            () => IsBackupRunning || (!IsBusy && CanRunJob()));
        // The Direct commands always switch tab (index 2 simulation, index 3 backup) but start a
        // run only when one may start; while it runs, they switch tab without cancelling.
        DirectSimulateCommand = new RelayCommand(() => { SelectedMainTabIndex = 2; if (!IsSimulateRunning && !IsBusy && CanRunJob()) SimulateCommand.Execute(null); },
                                                 () => IsSimulateRunning || (!IsBusy && CanRunJob()));
        DirectBackupCommand = new RelayCommand(() => { SelectedMainTabIndex = 3; if (!IsBackupRunning && !IsBusy && CanRunJob()) RunBackupCommand.Execute(null); },
                                               () => IsBackupRunning || (!IsBusy && CanRunJob()));
        RunRestoreCommand = new RelayCommand(() => RunOrCancel(IsRestoreRunning, RunRestoreAsync),
                                             () => IsRestoreRunning || (!IsBusy && CanRestore()));
        CleanupCommand = new RelayCommand(() => RunOrCancel(IsCleanupRunning, CleanupAsync),
                                          () => IsCleanupRunning || (!IsBusy && SelectedJob is not null));
        // Enabled only when the setting resolves to a master-password vault, so Auto counts only
        // when ResolveVaultKind turns it into that kind.
        ChangeMasterPasswordCommand = new AsyncRelayCommand(ChangeMasterPasswordAsync,
                                                            () => ResolveVaultKind(VaultKindSetting) == VaultKind.MasterPassword);

        ToggleSidebarCommand = new RelayCommand(() => IsSidebarCollapsed = !IsSidebarCollapsed);
        ToggleSimulatePaneCommand = new RelayCommand(() => IsSimulatePaneCollapsed = !IsSimulatePaneCollapsed);
        ToggleDiffFilterRowCommand = new RelayCommand(() => IsDiffFilterRowVisible = !IsDiffFilterRowVisible);
        // Available only while a reuse hint is shown and the view model is idle.
        ForceRescanCommand = new RelayCommand(InvalidateSimulationCache, () => !IsBusy && HasReuseHint);
        ShowLogCommand = new RelayCommand(() =>
        {
            if (_ownerWindow is not null)
                LogWindow.ShowSingleton(_ownerWindow);
        });
        ShowAboutCommand = new AsyncRelayCommand(async () =>
        {
            if (_ownerWindow is not null)
                await AboutWindow.ShowAsync(_ownerWindow);
        });
        ShowWhatsNewCommand = new AsyncRelayCommand(async () =>
        {
            if (_ownerWindow is not null)
                await WhatsNewWindow.ShowAsync(_ownerWindow);
        });
        ClearLogCommand = new RelayCommand(() => LogLines.Clear(), () => LogLines.Count > 0);
        // Keeps ClearLogCommand's enabled state in step with whether any log line exists.
        LogLines.CollectionChanged += (_, _) => ClearLogCommand.NotifyCanExecuteChanged();
        Failures.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasFailures));
            OnPropertyChanged(nameof(FailuresHeader));
        };
        OpenConfigFolderCommand = new RelayCommand(OpenConfigFolder);
        ExcludeFileCommand = new RelayCommand<DiffItemViewModel?>(r => AddExclusionFromRow(r, ExclusionScope.File));
        ExcludeFolderCommand = new RelayCommand<DiffItemViewModel?>(r => AddExclusionFromRow(r, ExclusionScope.Folder));
        ExcludeParentFolderCommand = new RelayCommand<DiffItemViewModel?>(r => AddExclusionFromRow(r, ExclusionScope.Parent));
        ExcludePatternCommand = new RelayCommand<DiffItemViewModel?>(r => AddExclusionFromRow(r, ExclusionScope.Pattern));
        OpenExclusionEditorCommand = new AsyncRelayCommand(OpenExclusionEditorAsync, () => SelectedJob is not null && !IsBusy);
    }

    /// <summary>Called once the main window has loaded (owner set): loads settings and jobs,
    /// so a master-password vault can be asked for, then runs the What's New check.</summary>
    public async Task InitializeAsync()
    {
        // Jobs and settings load first so the What's New check compares against the stored
        // last-seen version, not the defaults.
        await TryAutoLoadJobsAsync();
        await CheckWhatsNewOnStartupAsync();
    }

    /// <summary>Wires the owner <see cref="Window"/> for dialogs.</summary>
    public void SetOwnerWindow(Window window) => _ownerWindow = window;

    /// <summary>
    /// Runs once at startup. Shows the "What's New" dialog exactly once per
    /// installed version: opens it when the persisted last-seen version
    /// differs from the running build, then records that build as seen.
    /// </summary>
    public async Task CheckWhatsNewOnStartupAsync()
    {
        // Without an owner window, nothing is shown or recorded, so the check runs again on the
        // next start.
        if (_ownerWindow is null) return;
        var current = Ixtatra.Core.VersionInfo.Version;
        // Case-insensitive comparison; a missing last-seen version, as in fresh default settings,
        // counts as different and shows the dialog.
        if (!string.Equals(_appSettings.LastSeenVersion, current, StringComparison.OrdinalIgnoreCase))
        {
            await WhatsNewWindow.ShowAsync(_ownerWindow, null);
            _appSettings = _appSettings with { LastSeenVersion = current };
            await SaveAppSettingsAsync();
        }
    }

    /// <summary>Cancels the running operation via the shared token source, or else starts
    /// <paramref name="start"/>.</summary>
    private void RunOrCancel(bool isRunning, Func<Task> start)
    {
        // isRunning is evaluated when the command executes, so one button both starts and cancels
        // its run.
        if (isRunning) _cts?.Cancel();
        else start();
    }

    /// <summary>
    /// An empty hint means every readiness check passed.
    /// </summary>
    private bool CanRunJob() => string.IsNullOrEmpty(RunnabilityHint);

    /// <summary>Restore is possible with a job, a target to read from, and a destination.</summary>
    private bool CanRestore() => SelectedJob is not null && RestoreFromTarget is not null
                                 && !string.IsNullOrWhiteSpace(RestoreToPath);

    /// <summary>
    /// Checks run in order and the first failure wins: job, source path, source on disk, at least
    /// one target, then each target in turn. Target numbers start at 1, so a second target without
    /// a path reports 2. Directory.Exists runs on every read, so the hint reflects the disk at that
    /// moment.
    /// </summary>
    public string RunnabilityHint
    {
        get
        {
            if (SelectedJob is null) return Strings.Get("Validate_NoJob");
            if (string.IsNullOrWhiteSpace(SelectedJob.SourcePath)) return Strings.Get("Validate_NoSource");
            if (!Directory.Exists(SelectedJob.SourcePath)) return Strings.Format("Validate_SourceMissingFormat", SelectedJob.SourcePath);
            if (SelectedJob.Targets.Count == 0) return Strings.Get("Validate_NoTarget");
            for (var i = 0; i < SelectedJob.Targets.Count; i++)
            {
                var target = SelectedJob.Targets[i];
                if (string.IsNullOrWhiteSpace(target.Path)) return Strings.Format("Validate_TargetNoPathFormat", i + 1);
                if (target.UsesPerFileExtension && string.IsNullOrWhiteSpace(target.EncryptionExtension))
                    return Strings.Format("Validate_TargetNoExtFormat", i + 1, target.Path, EncryptionDefaults.DefaultExtensionFor(target.EncryptionMode));
                if (target.NeedsPassword && string.IsNullOrEmpty(target.Password))
                    return Strings.Format("Validate_TargetNoPwFormat", i + 1, target.Path);
            }
            return "";
        }
    }

    public bool HasRunnabilityHint => !string.IsNullOrEmpty(RunnabilityHint);

    /// <summary>Number of targets the job has, used to label the action buttons with per-target counts.</summary>
    private int TargetCount => SelectedJob?.Targets.Count ?? 0;
    /// <summary>
    /// A count appears only with more than one target; while a simulation runs, the label switches
    /// to cancel.
    /// </summary>
    public string SimulateButtonLabel => !IsSimulateRunning
        ? (TargetCount <= 1 ? Strings.Get("Btn_Simulate") : Strings.Format("Btn_SimulateFormat", TargetCount))
        : Strings.Get("Common_Cancel");
    public string BackupButtonLabel => !IsBackupRunning
        ? (TargetCount <= 1 ? Strings.Get("Btn_RunBackup") : Strings.Format("Btn_RunBackupFormat", TargetCount))
        : Strings.Get("Common_Cancel");
    public string RestoreButtonLabel => IsRestoreRunning ? Strings.Get("Common_Cancel") : Strings.Get("Restore_ButtonLabel");
    public string CleanupButtonLabel => IsCleanupRunning ? Strings.Get("Common_Cancel") : Strings.Get("Btn_Cleanup");

    public string SimulateButtonTooltip => IsSimulateRunning
        ? Strings.Get("Btn_CancelRun_Tooltip")
        : Strings.Get("Btn_Simulate_Tooltip");

    public string BackupButtonTooltip => IsBackupRunning
        ? Strings.Get("Btn_CancelRun_Tooltip")
        : Strings.Get("Btn_RunBackup_Tooltip");

    public string RestoreButtonTooltip => IsRestoreRunning
        ? Strings.Get("Btn_CancelRun_Tooltip")
        : Strings.Get("Restore_Button_Tooltip");

    public string CleanupButtonTooltip => IsCleanupRunning
        ? Strings.Get("Btn_CancelRun_Tooltip")
        : Strings.Get("Backup_CleanupTooltip");

    /// <summary>
    /// Detaches the job handlers and every recorded target handler so the deselected job stops
    /// driving dirty state and cache invalidation.
    /// </summary>
    private void UnsubscribeFromJob()
    {
        if (_subscribedJob is not null)
        {
            _subscribedJob.PropertyChanged -= OnJobPropertyChanged;
            _subscribedJob.Targets.CollectionChanged -= OnTargetsCollectionChanged;
        }
        foreach (var target in _subscribedTargets)
            target.PropertyChanged -= OnTargetPropertyChanged;
        _subscribedTargets.Clear();
        _subscribedJob = null;
    }

    /// <summary>
    /// Any job property change marks the list dirty and drops cached simulations, but only
    /// SourcePath affects run readiness.
    /// </summary>
    private void OnJobPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        MarkDirty();
        InvalidateSimulationCache();
        if (e.PropertyName == nameof(JobEditorViewModel.SourcePath))
            NotifyRunReadinessChanged();
    }

    private void OnTargetsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Removed targets are detached and added ones attached, keeping _subscribedTargets equal
        // to the set of handlers actually attached.
        if (e.OldItems is not null)
            foreach (TargetEditorViewModel t in e.OldItems)
            {
                t.PropertyChanged -= OnTargetPropertyChanged;
                _subscribedTargets.Remove(t);
            }
        if (e.NewItems is not null)
            foreach (TargetEditorViewModel t in e.NewItems)
            {
                t.PropertyChanged += OnTargetPropertyChanged;
                _subscribedTargets.Add(t);
            }
        MarkDirty();
        InvalidateSimulationCache();
        NotifyRunReadinessChanged();
    }

    private void OnTargetPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        MarkDirty();
        InvalidateSimulationCache();
        // Only these properties feed RunnabilityHint; other target edits still mark dirty and
        // invalidate the cache.
        if (e.PropertyName is nameof(TargetEditorViewModel.Path)
            or nameof(TargetEditorViewModel.EncryptionMode)
            or nameof(TargetEditorViewModel.EncryptionExtension)
            or nameof(TargetEditorViewModel.Password)
            or nameof(TargetEditorViewModel.NeedsPassword))
            NotifyRunReadinessChanged();
    }

    /// <summary>
    /// Re-raises everything derived from run readiness and re-queries every command whose
    /// CanExecute reads it.
    /// </summary>
    private void NotifyRunReadinessChanged()
    {
        OnPropertyChanged(nameof(RunnabilityHint));
        OnPropertyChanged(nameof(HasRunnabilityHint));
        OnPropertyChanged(nameof(BackupButtonLabel));
        OnPropertyChanged(nameof(SimulateButtonLabel));
        SimulateCommand.NotifyCanExecuteChanged();
        ForcePhysicalScanCommand.NotifyCanExecuteChanged();
        RepairTargetCommand.NotifyCanExecuteChanged();
        RunBackupCommand.NotifyCanExecuteChanged();
        RunRestoreCommand.NotifyCanExecuteChanged();
        CleanupCommand.NotifyCanExecuteChanged();
        DirectSimulateCommand.NotifyCanExecuteChanged();
        DirectBackupCommand.NotifyCanExecuteChanged();
    }

    private void NewJob()
    {
        // The default name number is one above the current count, e.g. the fourth job when three
        // exist.
        var job = new JobEditorViewModel
        {
            Name = Strings.Format("Job_DefaultNameFormat", Jobs.Count + 1)
        };
        Jobs.Add(job);
        SelectedJob = job;
        MarkDirty();
        ExportJobsCommand.NotifyCanExecuteChanged();
    }

    private void DeleteJob()
    {
        if (SelectedJob is null) return;
        var index = Jobs.IndexOf(SelectedJob);
        Jobs.Remove(SelectedJob);
        MarkDirty();
        // The job that moved into the deleted slot is selected, else the new last one: deleting B
        // from [A, B, C] selects C, deleting C selects B, and an emptied list selects null.
        SelectedJob = index < Jobs.Count ? Jobs[index] : Jobs.LastOrDefault();
        ExportJobsCommand.NotifyCanExecuteChanged();
    }

    private void DuplicateJob()
    {
        if (SelectedJob is null) return;
        // The clone gets a name built from the original's name and is selected right away.
        var clone = SelectedJob.Clone(Strings.Format("Job_CopyNameFormat", SelectedJob.Name));
        Jobs.Add(clone);
        SelectedJob = clone;
        MarkDirty();
    }

    private void AddTarget()
    {
        if (SelectedJob is null) return;
        var target = new TargetEditorViewModel();
        SelectedJob.Targets.Add(target);
        SelectedTarget = target;
        MarkDirty();
    }

    private void RemoveTarget()
    {
        if (SelectedJob is null || SelectedTarget is null) return;
        var index = SelectedJob.Targets.IndexOf(SelectedTarget);
        var removed = SelectedTarget;
        SelectedJob.Targets.Remove(removed);
        // Same selection rule as DeleteJob; a removed restore source is replaced by the first
        // remaining target, or null.
        SelectedTarget = index < SelectedJob.Targets.Count ? SelectedJob.Targets[index] : SelectedJob.Targets.LastOrDefault();
        if (RestoreFromTarget == removed) RestoreFromTarget = SelectedJob.Targets.FirstOrDefault();
        MarkDirty();
    }

    /// <summary>
    /// Job profiles keep the order of the Jobs list.
    /// </summary>
    private JobCollection BuildCollection() => new()
    {
        Jobs = Jobs.Select(j => j.ToProfile()).ToList()
    };

    private async Task SaveJobsAsync()
    {
        try
        {
            // The job list is written before the passwords; HasUnsavedChanges is cleared only if
            // both steps succeed, and any failure is only logged.
            await _jobsStore.SaveAsync(BuildCollection());
            await SaveAllRememberedPasswordsAsync();
            HasUnsavedChanges = false;
            StatusText = Strings.Get("StatusBar_JobsSaved");
            Log(Strings.Format("Log_JobsSavedToFormat", JobsPath));
        }
        catch (Exception ex)
        {
            Log(Strings.Format("Log_JobsSaveFailedFormat", ex.Message));
        }
    }

    /// <summary>Persists every remembered target's password in the active vault and removes
    /// the vault entry of every target whose password is no longer remembered.</summary>
    private async Task SaveAllRememberedPasswordsAsync()
    {
        // The vault is opened only when some password must be stored. Otherwise an already open
        // vault still handles removals, and with none open the method does nothing.
        if (Jobs.Any(j => j.Targets.Any(t => t.RememberPassword && t.NeedsPassword && !string.IsNullOrEmpty(t.Password))))
            await EnsureVaultAsync(true);
        if (_vault is null) return;

        var entries = new Dictionary<string, byte[]?>();
        foreach (var job in Jobs)
            foreach (var target in job.Targets)
            {
                // The vault key is the target id as 32 hex digits without hyphens ("N" format).
                var credentialId = target.Id.ToString("N");
                // Three cases: remembered, needed and non-empty passwords are stored as UTF-8
                // bytes; unremembered ones get a null entry; remembered ones without a usable
                // password are left as they are.
                if (target.RememberPassword && target.NeedsPassword && !string.IsNullOrEmpty(target.Password))
                    entries[credentialId] = Encoding.UTF8.GetBytes(target.Password);
                else if (!target.RememberPassword)
                    entries[credentialId] = null;  // remove a no-longer-remembered one
            }
        if (entries.Count > 0)
            await _vault.ApplyAsync(entries);
    }

    private async Task TryAutoLoadJobsAsync()
    {
        try
        {
            _appSettings = await _appSettingsStore.LoadAsync();
            // The flag makes the vault and filter-row handlers skip saving, and the finally block
            // resets it even if applying a setting throws.
            _applyingLoadedSettings = true;
            try
            {
                VaultKindSetting = _appSettings.Vault;
                IsDiffFilterRowVisible = _appSettings.ShowDiffFilterRow;
            }
            finally
            {
                _applyingLoadedSettings = false;
            }

            // Any exception in settings or job loading stops the rest of the startup load and is
            // shown as an error status.
            var collection = await _jobsStore.LoadAsync();
            ApplyCollection(collection);
            if (Jobs.Count > 0)
                Log(Strings.Format("Log_JobsLoadedFormat", Jobs.Count));
        }
        catch (Exception ex)
        {
            StatusText = Strings.Get("StatusBar_Error");
            Log(Strings.Get("Log_ErrorPrefix") + ex.Message);
        }
    }
}
