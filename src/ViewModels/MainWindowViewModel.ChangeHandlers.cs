/*
 * Reacts to the generated property-change hooks of the main view model. When the selected job
 * changes, it moves event subscriptions to the new job and its targets, resets restore inputs and
 * diff results, and drops cached simulation results. Smaller hooks re-raise derived properties
 * such as the Has… flags and button labels, and re-query command availability. Settings-backed
 * properties (vault kind, filter-row visibility) copy their value into the app settings record and
 * save it, except while loaded settings are being applied.
 */
using System.Security.Cryptography;
using Avalonia.Threading;
using Ixtatra.App.Services;
using Ixtatra.App.Views;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Scanning;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable, IRowExclusionMenu
{
    private static string JobsPath => AppPaths.JobsPath;
    private static string DpapiVaultPath => AppPaths.DpapiVaultPath;
    private static string MasterVaultPath => AppPaths.MasterVaultPath;
    private static string AppSettingsPath => AppPaths.AppSettingsPath;
    /// <summary>
    /// UpdateProgress recomputes the ETA label at most once per this interval, so the estimate does
    /// not jitter on every progress event.
    /// </summary>
    private static readonly TimeSpan EtaUpdateInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SimulationReuseWindow = TimeSpan.FromMinutes(5);

    public sealed record VaultKindOption(VaultKind Kind, string Label, string Description);

    public sealed record LanguageOption(LanguageSetting Kind, string Label, string Description);

    /// <summary>
    /// A diff result paired with the UTC time it was computed; stored per target id in
    /// _simDiffCache.
    /// </summary>
    private sealed record CachedDiff(DiffResult Diff, DateTime ComputedUtc);

    private sealed record PreparedDiff(
        List<DiffItemViewModel> Rows,
        Dictionary<DiffAction, int> Summary,
        DiffGridStats Stats,
        List<DiffItemViewModel> FetchableRows);

    partial void OnSelectedJobChanged(JobEditorViewModel? value)
    {
        // Detaching the old job first means edits to a previously selected job no longer mark the
        // list dirty or invalidate the simulation cache.
        UnsubscribeFromJob();
        _subscribedJob = value;
        if (value is not null)
        {
            value.PropertyChanged += OnJobPropertyChanged;
            value.Targets.CollectionChanged += OnTargetsCollectionChanged;
            // Each target present now is subscribed and recorded in _subscribedTargets so
            // UnsubscribeFromJob can detach it later; targets added afterwards are picked up by
            // OnTargetsCollectionChanged.
            foreach (var target in value.Targets)
            {
                target.PropertyChanged += OnTargetPropertyChanged;
                _subscribedTargets.Add(target);
            }
        }
        // The lists over the job's targets take the new job first, so they keep the selection set below.
        OnPropertyChanged(nameof(SelectedJob));
        // Both pick the job's first target, or null when no job is selected or it has no targets.
        SelectedTarget = value?.Targets.FirstOrDefault();
        RestoreFromTarget = value?.Targets.FirstOrDefault();
        if (string.IsNullOrEmpty(RestoreToPath))
        {
            // Seed only when the user has not typed their own value. Stamping
            // a fresh source path on every job-selection change would silently overwrite
            // the restore destination they were typing into.
            if (!string.IsNullOrEmpty(value?.SourcePath))
                RestoreToPath = value!.SourcePath;
        }
        // Results of the previous job are cleared so the grids, summaries and failure list never
        // show another job's data; HasDiff = false also re-queries RunBackupCommand through
        // OnHasDiffChanged.
        TargetDiffs.Clear();
        SelectedTargetDiff = null;
        DiffSummaries.Clear();
        Failures.Clear();
        HasDiff = false;
        InvalidateSimulationCache();
        DeleteJobCommand.NotifyCanExecuteChanged();
        DuplicateJobCommand.NotifyCanExecuteChanged();
        AddTargetCommand.NotifyCanExecuteChanged();
        OpenExclusionEditorCommand.NotifyCanExecuteChanged();
        NotifyRunReadinessChanged();
        // Not awaited: passwords load in the background after the selection and command states are
        // already updated.
        if (value is not null) _ = LoadPasswordsForJobAsync(value);
    }

    partial void OnSelectedTargetChanged(TargetEditorViewModel? value)
    {
        RemoveTargetCommand.NotifyCanExecuteChanged();
        Status.SelectedTarget = value;
    }

    partial void OnRestoreFromTargetChanged(TargetEditorViewModel? value)
    {
        RunRestoreCommand.NotifyCanExecuteChanged();
    }

    partial void OnRestoreToPathChanged(string value)
    {
        RunRestoreCommand.NotifyCanExecuteChanged();
    }

    partial void OnProgressFractionChanged(double value) => OnPropertyChanged(nameof(IsScanning));

    partial void OnCurrentRunKindChanged(RunKind value) => NotifyRunStateChanged();

    partial void OnLastBackupSummaryChanged(string? value) => OnPropertyChanged(nameof(HasLastBackupSummary));
    partial void OnLastRestoreSummaryChanged(string? value) => OnPropertyChanged(nameof(HasLastRestoreSummary));
    partial void OnCleanupSummaryChanged(string? value) => OnPropertyChanged(nameof(HasCleanupSummary));

    partial void OnVaultKindSettingChanged(VaultKind value) {
        // Disposing the open vault and clearing the unlock flag makes the next vault access open
        // one of the newly chosen kind.
        DisposeVault();
        _vaultUnlockAttempted = false;
        OnPropertyChanged(nameof(VaultStatusText));
        OnPropertyChanged(nameof(SelectedVaultOption));
        ChangeMasterPasswordCommand.NotifyCanExecuteChanged();
        // While TryAutoLoadJobsAsync applies stored settings, the value came from the file, so
        // writing it back is skipped.
        if (_applyingLoadedSettings)
            return;
        _appSettings = _appSettings with { Vault = value };
        _ = SaveAppSettingsAsync();
    }

    partial void OnIsBusyChanged(bool value) => NotifyRunStateChanged();
    partial void OnHasDiffChanged(bool value) => RunBackupCommand.NotifyCanExecuteChanged();

    partial void OnSimulateErrorChanged(string? value) => OnPropertyChanged(nameof(HasSimulateError));
    partial void OnBackupErrorChanged(string? value) => OnPropertyChanged(nameof(HasBackupError));
    partial void OnReuseHintChanged(string? value) {
        OnPropertyChanged(nameof(HasReuseHint));
        ForceRescanCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsDiffFilterRowVisibleChanged(bool value) {
        // The visibility is pushed into every shown grid before the load check, so it also applies
        // when the value comes from stored settings.
        foreach (var diff in TargetDiffs)
            diff.Rows.IsFilterRowVisible = value;
        if (_applyingLoadedSettings)
            return;
        _appSettings = _appSettings with { ShowDiffFilterRow = value };
        _ = SaveAppSettingsAsync();
    }

    private void RepairTarget(object? param)
    {
        // The command parameter may be a diff grid, a target editor or a raw Guid. Any other
        // value, or null, falls back to the selected diff grid's target and then to the selected
        // target, and the result can still be null.
        var clickedId = param switch
        {
            TargetDiffViewModel diff => diff.TargetId,
            TargetEditorViewModel target => target.Id,
            Guid guid => guid,
            _ => (Guid?)null,
        } ?? SelectedTargetDiff?.TargetId ?? SelectedTarget?.Id;
        // Passes true like ForcePhysicalScanCommand, with the chosen target id; while a simulation
        // runs, the click cancels it instead.
        RunOrCancel(IsSimulateRunning, () => SimulateAsync(true, clickedId));
    }
}
