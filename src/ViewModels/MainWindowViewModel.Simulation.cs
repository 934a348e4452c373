/*
 * Compares the selected job's source with each of its targets and fills one diff grid per target.
 * It also imports and exports the job list and reads remembered target passwords from a lazily
 * opened secret vault. SimulateAsync validates the job, then for each target computes a diff on
 * the thread pool, optionally seeded by manifest entries. It checks the manifest and the last run,
 * rewrites the manifest after a forced physical scan, caches the diff and hands rows to
 * BuildDiffRows before adding the grid on the UI thread. The run helpers reuse the same row
 * building, while _suppressDirty, _vault, _cts, _simDiffCache and _simGridByTarget are state
 * shared with the rest of the class.
 */
using System.Collections.Concurrent;
using System.IO;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Ixtatra.App.Services;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Operations;
using Ixtatra.Core.Planning;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;
using Ixtatra.Core.Conflicts;
using Ixtatra.Core.Filtering;
using Ixtatra.Core.History;
using Ixtatra.Core.Secrets;
using Ixtatra.Infrastructure.Configuration;
using Ixtatra.Infrastructure.Detection;
using Ixtatra.Infrastructure.Secrets;
using Ixtatra.Infrastructure.Storage;

namespace Ixtatra.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable, IRowExclusionMenu
{
    /// <summary>
    /// Replaces every job editor with ones built from the collection and selects the first job, or
    /// null when the collection is empty. Dirty tracking is suppressed while the list changes, and
    /// the finally block marks the result as saved even if building an editor throws midway.
    /// </summary>
    private void ApplyCollection(JobCollection c)
    {
        _suppressDirty = true;
        try
        {
            Jobs.Clear();
            foreach (var profile in c.Jobs)
                Jobs.Add(JobEditorViewModel.FromProfile(profile));
            SelectedJob = Jobs.FirstOrDefault();
            // The job list was replaced, so the export command is asked to re-evaluate whether it
            // can run.
            ExportJobsCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            _suppressDirty = false;
            HasUnsavedChanges = false;
        }
    }

    /// <summary>
    /// Fills in passwords for targets that both remember and need one, looking each up under the
    /// target id in "N" form (32 hex digits, no hyphens) and decoding the stored bytes as UTF-8.
    /// The vault is never created here, and nothing happens if it stays unavailable. A failing
    /// lookup is swallowed so the remaining targets are still tried.
    /// </summary>
    private async Task LoadPasswordsForJobAsync(JobEditorViewModel job)
    {
        if (!job.Targets.Any(t => t.RememberPassword && t.NeedsPassword)) return;
        await EnsureVaultAsync(createIfMissing: false);
        if (_vault is null) return;

        // Filling passwords must not make the job look edited, but a job that was already dirty
        // stays dirty afterwards.
        var wasDirty = HasUnsavedChanges;
        _suppressDirty = true;
        try
        {
            foreach (var t in job.Targets)
            {
                if (!t.RememberPassword || !t.NeedsPassword) continue;
                try
                {
                    var bytes = await _vault.GetAsync(t.Id.ToString("N"), CancellationToken.None);
                    if (bytes is not null)
                        t.Password = System.Text.Encoding.UTF8.GetString(bytes);
                }
                catch { }
            }
        }
        finally
        {
            _suppressDirty = false;
            if (!wasDirty) HasUnsavedChanges = false;
        }
    }

    /// <summary>
    /// Opens the vault at most once per session. It returns at once if a store already exists or an
    /// earlier master-password attempt was given up. DPAPI and memory-only kinds always yield a
    /// store. The master-password kind needs an owner window for its dialogs.
    /// </summary>
    private async Task EnsureVaultAsync(bool createIfMissing)
    {
        if (_vault is not null) return;
        if (_vaultUnlockAttempted) return;

        switch (ResolveVaultKind(_appSettings.Vault))
        {
            case VaultKind.Dpapi:
                _vault = SecretStoreFactory.CreateDpapiOrMemory(DpapiVaultPath);
                return;

            case VaultKind.InMemoryOnly:
                _vault = new MemorySecretStore();
                return;

            case VaultKind.MasterPassword:
            {
                if (_ownerWindow is null)
                {
                    // Without a window no prompt can be shown, so the attempt is marked as given
                    // up and later calls skip the vault.
                    _vaultUnlockAttempted = true;
                    return;
                }

                if (File.Exists(MasterVaultPath))
                {
                    var mpw = await Views.PasswordPromptWindow.ShowUnlockAsync(_ownerWindow);
                    // Cancelling the unlock prompt, like a rejected password below, sets the flag
                    // so the user is not asked again on every later call.
                    if (mpw is null) { _vaultUnlockAttempted = true; return; }

                    try
                    {
                        _vault = await MasterPasswordSecretStore.UnlockAsync(MasterVaultPath, mpw, CancellationToken.None);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Log(Localization.Strings.Get("Log_VaultMpwLockedTargets"));
                        _vaultUnlockAttempted = true;
                    }
                }
                else if (createIfMissing)
                {
                    // Cancelling setup deliberately leaves the flag unset, so a later call with
                    // createIfMissing can prompt again; a failed creation is only logged, with the
                    // same effect. Without createIfMissing and with no vault file, nothing is
                    // opened.
                    var mpw = await Views.PasswordPromptWindow.ShowSetupAsync(_ownerWindow);
                    if (mpw is null) return;
                    try
                    {
                        _vault = await MasterPasswordSecretStore.CreateAsync(MasterVaultPath, mpw, CancellationToken.None);
                        Log(Localization.Strings.Get("Log_VaultCreated"));
                    }
                    catch (Exception ex)
                    {
                        Log(Localization.Strings.Format("Log_VaultCreateFailedFormat", ex.Message));
                    }
                }
                return;
            }
        }
    }

    /// <summary>
    /// Auto maps to DPAPI on Windows and to the master-password vault elsewhere; any explicit
    /// setting is returned unchanged. For example, Auto on Linux resolves to MasterPassword.
    /// </summary>
    private static VaultKind ResolveVaultKind(VaultKind configured)
    {
        if (configured != VaultKind.Auto) return configured;
        return OperatingSystem.IsWindows() ? VaultKind.Dpapi : VaultKind.MasterPassword;
    }

    /// <summary>
    /// Writes the current jobs to a file the user picks. It stops quietly if there is no owner
    /// window, the picker is cancelled or the chosen item has no local path. Failures are logged
    /// and the status bar text is changed only on success.
    /// </summary>
    private async Task ExportJobsAsync()
    {
        if (_ownerWindow is null) return;
        var file = await _ownerWindow.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = Localization.Strings.Get("FilePicker_ExportTitle"),
            SuggestedFileName = "ixtatra-jobs.json",
            DefaultExtension   = "json",
        });
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        try { await _jobsStore.ExportAsync(BuildCollection(), path, CancellationToken.None); StatusText = Localization.Strings.Get("StatusBar_ExportOK"); Log(Ixtatra.App.Localization.Strings.Format("Log_ExportedFormat", path)); }
        catch (Exception ex) { Log(Ixtatra.App.Localization.Strings.Format("Log_ExportFailedFormat", ex.Message)); }
    }

    /// <summary>
    /// Reads a job file the user picks and replaces all current editors with its contents. If
    /// ImportAsync throws, ApplyCollection is never reached, so the existing jobs stay as they were
    /// and only the error is logged.
    /// </summary>
    private async Task ImportJobsAsync()
    {
        if (_ownerWindow is null) return;
        var files = await _ownerWindow.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Localization.Strings.Get("FilePicker_ImportTitle"),
            AllowMultiple = false,
        });
        var path = files?.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            var c = await _jobsStore.ImportAsync(path, CancellationToken.None);
            ApplyCollection(c);
            StatusText = Localization.Strings.Get("StatusBar_ImportOK");
            Log(Ixtatra.App.Localization.Strings.Format("Log_ImportedFormat", c.Jobs.Count));
        }
        catch (Exception ex) { Log(Ixtatra.App.Localization.Strings.Format("Log_ImportFailedFormat", ex.Message)); }
    }

    /// <summary>
    /// Builds the live scan line. The target prefix appears only when the job has more than one
    /// target, e.g. index 2 and count 3, and the current-path part is empty while no path is
    /// reported.
    /// </summary>
    private static string FormatDiffProgress(DiffProgress p, int targetIndex, int targetCount)
    {
        var targetPrefix = targetCount > 1 ? Localization.Strings.Format("DiffProgress_HeaderTargetFormat", targetIndex, targetCount) : "";
        var cur = string.IsNullOrEmpty(p.CurrentPath) ? "" : Localization.Strings.Format("DiffProgress_CurrentFormat", p.CurrentPath);
        return targetPrefix + Localization.Strings.Format("DiffProgress_HeaderFormat", p.SourceScanned, p.TargetScanned, cur);
    }

    /// <summary>
    /// Store is shown by name alone; any other algorithm shows its name followed by its effective
    /// level.
    /// </summary>
    private static string DescribeCompression(CompressionSettings c) =>
        c.Algorithm == CompressionAlgorithm.Store ? "Store" : $"{c.Algorithm} {c.EffectiveLevel}";

    /// <summary>
    /// Makes sure the directory that will receive data exists before scanning. A single-archive
    /// format names a file, so its parent directory is created; otherwise the target path itself
    /// is. A path with no directory part is skipped. IO, access and unsupported-path errors become
    /// TargetUnreachableException, whose message SimulateAsync shows unchanged; other exceptions
    /// propagate as they are.
    /// </summary>
    private static void EnsureTargetReady(TargetSpec spec)
    {
        var probePath = spec.Encryption.Format.IsSingleArchive
            ? Path.GetDirectoryName(spec.Path)
            : spec.Path;
        if (string.IsNullOrEmpty(probePath)) return;

        try
        {
            Directory.CreateDirectory(probePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new TargetUnreachableException(
                Localization.Strings.Format("Error_TargetUnreachableFormat", spec.Path, ex.Message), ex);
        }
    }

    /// <summary>
    /// Checks run in order and the first failure wins: a job is selected, its source directory
    /// exists, it has a target, and every target has a path and, when required, a password. On
    /// success error is the empty string.
    /// </summary>
    private bool ValidateBeforeRun(out string error)
    {
        if (SelectedJob is null) { error = Localization.Strings.Get("Validate_NoJobSelected"); return false; }
        if (string.IsNullOrWhiteSpace(SelectedJob.SourcePath) || !Directory.Exists(SelectedJob.SourcePath))
        { error = Localization.Strings.Format("Validate_SourceMissingFormat", SelectedJob.SourcePath ?? ""); return false; }
        if (SelectedJob.Targets.Count == 0) { error = Localization.Strings.Get("Validate_NeedTarget"); return false; }
        foreach (var t in SelectedJob.Targets)
        {
            if (string.IsNullOrWhiteSpace(t.Path)) { error = Localization.Strings.Get("Validate_TargetNoPathShort"); return false; }
            if (t.NeedsPassword && string.IsNullOrEmpty(t.Password))
            { error = Localization.Strings.Format("Validate_TargetMissingPwFormat", t.Path); return false; }
        }
        error = "";
        return true;
    }

    /// <summary>
    /// With forcePhysicalScan and no targetId every target is scanned physically; with a targetId
    /// only that target is. Any exception stops the loop, so targets after a failing one are not
    /// compared.
    /// </summary>
    private async Task SimulateAsync(bool forcePhysicalScan = false, Guid? targetId = null)
    {
        if (!ValidateBeforeRun(out var valError))
        {
            Log(Localization.Strings.Get("Log_ErrorPrefix") + valError);
            return;
        }

        var job = SelectedJob!;
        var profile = job.ToProfile();
        // The status reload is started but not awaited.
        _ = Status.ReloadAsync();
        IsBusy = true; CurrentRunKind = RunKind.Simulate;
        StatusText = Localization.Strings.Get("StatusBar_Simulating");
        DiffScanStatus = "";
        SimulateError = "";
        DiffSummaries.Clear(); HasDiff = false;
        HasManifestWarning = false; ManifestWarning = "";
        TargetDiffs.Clear(); SelectedTargetDiff = null;
        // The cache is cleared before any target is scanned, so a run that fails halfway cannot
        // leave older diffs behind for reuse.
        InvalidateSimulationCache();

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        try
        {
            var totalItems = 0;
            var summary = new Dictionary<DiffAction, int>();

            for (var i = 0; i < job.Targets.Count; i++)
            {
                var t = job.Targets[i];
                var spec = t.ToTargetSpec();
                var pwd = t.NeedsPassword ? t.Password : null;

                // Runs before scanning, so even a comparison can create the target directory, and
                // an unreachable target aborts the whole run.
                EnsureTargetReady(spec);

                // Example: forcePhysicalScan true with targetId equal to the second target's id
                // scans only that target physically; the others still use their manifests.
                var isThisTargetPhysicalScan = forcePhysicalScan && (targetId is null || t.Id == targetId.Value);
                if (isThisTargetPhysicalScan)
                    Log(Localization.Strings.Format("Log_ForcePhysicalScanStartedFormat", spec.Path));

                StatusText = Localization.Strings.Format("StatusBar_CompareTargetFormat",
                    spec.Path, OptionDescriptors.DescribeSystemType(TargetSystemDetector.ResolveSystemType(spec)));

                // A C# for loop shares one variable across iterations, so the index is copied
                // here; the progress callback can run later on the dispatcher and must report this
                // target's position.
                var capturedTargetIndex = i + 1;
                var capturedTargetCount = job.Targets.Count;
                var diffProgress = new DispatcherProgress<DiffProgress>(p => DiffScanStatus = FormatDiffProgress(p, capturedTargetIndex, capturedTargetCount));
                // Single archives and physically scanned targets get no manifest hint, so the diff
                // reads the target itself.
                var manifestHint = t.IsSingleArchive || isThisTargetPhysicalScan
                    ? null
                    : await TryLoadManifestEntriesAsync(spec.Path, false, spec.Encryption, pwd, token);
                var diff = await Task.Run(() => ComputeTargetDiffAsync(profile, spec, pwd, manifestHint, diffProgress, token), token);

                if (!t.IsSingleArchive)
                {
                    // Plausibility check: up to the first ten manifest entries are mapped to
                    // target paths and tested for existence. Two or more missing files raise the
                    // warning, e.g. 3 of 10 missing; a single missing file is tolerated. The
                    // message overwrites one set for an earlier target.
                    if (!isThisTargetPhysicalScan && manifestHint?.Count > 0)
                    {
                        var targetTuning = TargetSystemDetector.Resolve(spec);
                        var tgt = _factory.CreateTargetSink(
                            spec.Path, spec.Encryption, pwd, targetTuning.BufferSizeBytes,
                            profile.CompressionFor(spec));
                        var missingCount = 0;
                        var sampleList = manifestHint!.Take(10).ToList();

                        foreach (var sample in sampleList)
                        {
                            if (!File.Exists(tgt.MapTargetPath(sample.RelativePath)))
                                missingCount++;
                        }
                        if (missingCount >= 2)
                        {
                            HasManifestWarning = true;
                            ManifestWarning = Localization.Strings.Format("ManifestWarning_MismatchFormat", spec.Path, missingCount, sampleList.Count);
                            Log(Localization.Strings.Get("Log_NotePrefix") + ManifestWarning);
                        }
                    }


                    // Abgebrochener oder fehlgeschlagener letzter Lauf
                    if (!HasManifestWarning)
                    {
                        // The last-run check only happens while no warning is set, including one
                        // raised for an earlier target, and uses the final entry of the target's
                        // run history.
                        var history = await new RunHistoryStore(TargetMetadataPaths.RunHistoryPath(spec.Path, false)).LoadAsync(token);
                        var lastRun = history.Count > 0 ? new RunHistoryEntryViewModel(history[^1]) : null;
                        if (lastRun?.Record.Status is RunStatus.Cancelled or RunStatus.Failed)
                        {
                            HasManifestWarning = true;
                            ManifestWarning = Localization.Strings.Format("ManifestWarning_LastRunIncompleteFormat", spec.Path, lastRun.StatusDisplay);
                        }
                    }

                    if (isThisTargetPhysicalScan)
                    {
                        // Only files the scan found on the target keep their prior entries.
                        var pathsOnBothSides = diff.Items
                            .Where(it => it.Source is not null && it.Target is not null)
                            .Select(it => it.RelativePath)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // The repair writes under a fresh id in "N" form, and the logged count is
                        // every item that has a target side.
                        var runId = Guid.NewGuid().ToString("N");
                        await PersistManifestAsync(
                            spec.Path, false, spec.Encryption, pwd,
                            null, pathsOnBothSides, runId, token, diff, profile.CompressionFor(spec));
                        var totalProcessed = diff.Items.Count(it => it.Target is not null);
                        Log(Localization.Strings.Format("Log_ManifestRepairedFormat", spec.Path, totalProcessed));
                    }
                }

                // Each target's diff is stored under its id with a UTC timestamp, replacing any
                // earlier entry for that target.
                _simDiffCache[t.Id] = new CachedDiff(diff, DateTime.UtcNow);

                // At this point totalItems still holds only the rows of earlier targets.
                StatusText = Localization.Strings.Format("StatusBar_FillingDiffFormat", totalItems);

                var isArchive = t.IsSingleArchive;
                // Rows are built on the thread pool; only the grid creation below touches UI
                // objects.
                var prepared = await Task.Run(() => BuildDiffRows(diff, profile, spec, isArchive, this), token);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var grid = new TargetDiffViewModel { TargetId = t.Id };

                    // Fetched files are restored into the first source of the profile only.
                    WireFetchCommands(prepared.FetchableRows, grid, spec, pwd, profile.Sources[0]);

                    grid.Populate(t.DisplaySummary, prepared.Rows, IsDiffFilterRowVisible, prepared.Stats);
                    TargetDiffs.Add(grid);

                    // The first grid added becomes the selected one; later targets do not change
                    // the selection.
                    if (SelectedTargetDiff is null)
                        SelectedTargetDiff = grid;

                    _simGridByTarget[t.Id] = grid;
                });

                // Per-action counts are summed across targets for the combined summary.
                foreach (var (act, cnt) in prepared.Summary)
                {
                    summary.TryGetValue(act, out var old); summary[act] = old + cnt;
                }

                totalItems += prepared.Rows.Count;
                StatusText = Localization.Strings.Format("StatusBar_FillingDiffFormat", totalItems);
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Summary entries follow each action's SortOrder. HasDiff counts every row,
                // including unchanged and excluded ones, so it is true whenever any target
                // produced any item.
                foreach (var kv in summary.OrderBy(k => DiffActions.Info(k.Key).SortOrder))
                    DiffSummaries.Add(new DiffSummary(DiffActions.Info(kv.Key).Label, kv.Value));
                HasDiff = totalItems > 0;
                StatusText = Localization.Strings.Format("StatusBar_DiffSummaryFormat", totalItems, job.Targets.Count);
                Log(StatusText);

                // The hint shows the local time of this comparison and the reuse window in whole
                // minutes.
                if (!_simDiffCache.IsEmpty)
                {
                    ReuseHint = Localization.Strings.Format("Simulate_ReuseHintFormat", DateTime.Now.ToString("HH:mm"), (int)SimulationReuseWindow.TotalMinutes);
                }
            });
            _ = Status.ReloadAsync();
        }
        catch (OperationCanceledException)
        {
            // A cancelled run drops all cached diffs so none from a partial run is reused; grids
            // already added stay visible.
            InvalidateSimulationCache();
            Log(Localization.Strings.Get("Log_SimulationCancelled"));
            StatusText = Localization.Strings.Get("StatusBar_Cancelled");
        }
        catch (Exception ex)
        {
            InvalidateSimulationCache();
            // Unreachable-target messages are already complete and are shown as they are; other
            // errors are wrapped in the general failure text.
            SimulateError = ex is TargetUnreachableException
                ? ex.Message
                : Localization.Strings.Format("Log_SimulationFailedFormat", ex.Message);
            Log(SimulateError);
            StatusText = Localization.Strings.Get("StatusBar_Error");
        }
        finally
        {
            // Cleanup runs on every path, and the token source is disposed and cleared so nothing
            // can cancel a finished run.
            IsBusy = false;
            DiffScanStatus = "";
            _cts?.Dispose(); _cts = null;
            CurrentRunKind = RunKind.None;
        }
    }

    /// <summary>
    /// Turns a diff into grid rows, per-action counts, aggregate statistics and the rows that can
    /// be fetched back to the source; it touches no UI state, so callers run it on the thread pool.
    /// For directory targets the planner's operations are read by index, which relies on Plan
    /// returning one operation per item in the same order as diff.Items.
    /// </summary>
    private static PreparedDiff BuildDiffRows(
        DiffResult diff,
        BackupProfile profile,
        TargetSpec spec,
        bool isArchive,
        IRowExclusionMenu exclusionMenu)
    {
        string FormatBucket(long bytes, int unknown) =>
            FormatBytes(bytes) + (unknown > 0 ? Localization.Strings.Format("Bucket_UnknownFormat", unknown) : "");

        var ops = isArchive
            ? null
            : new JobPlanner(profile, spec).Plan(diff.Items, decisions: null);

        var rows = new List<DiffItemViewModel>(diff.Items.Count);
        var fetchable = new List<DiffItemViewModel>();
        var summary = new Dictionary<DiffAction, int>();
        var byPath = new Dictionary<string, DiffItemViewModel>(diff.Items.Count, StringComparer.OrdinalIgnoreCase);

        var sizeToTargetBytes = 0L;
        var sizeToTargetUnknown = 0;
        var sizeToSourceBytes = 0L;
        var sizeToSourceUnknown = 0;
        var sizeToRemoveBytes = 0L;
        var sizeToRemoveUnknown = 0;

        var countToTarget = 0;
        var countToSource = 0;
        var countToRemove = 0;
        var countConflict = 0;
        var countUnchanged = 0;
        var countExcluded = 0;

        for (var i = 0; i < diff.Items.Count; i++)
        {
            var item = diff.Items[i];
            // Exclusion overrides everything else; archives take their action from the item kind
            // alone, and other targets combine the planned operation with the item kind.
            var action =
                item.Excluded
                    ? DiffAction.Excluded
                    : ops is null
                        ? DiffActions.ForArchiveRebuild(item.Kind)
                        : DiffActions.ForOperation(ops[i].Kind, item.Kind);

            var vm = new DiffItemViewModel(item, spec.Path, action) { ExclusionMenu = exclusionMenu };
            rows.Add(vm);
            // Paths are keyed case-insensitively, so of two items differing only in case the later
            // one wins.
            byPath[item.RelativePath] = vm;

            summary[action] = summary.GetValueOrDefault(action) + 1;

            switch (action)
            {
                case DiffAction.CopyToTarget:
                case DiffAction.UpdateTarget:
                    countToTarget++;
                    // A negative size means unknown. Outgoing bytes use the source size, falling
                    // back to the target size; if both are unknown the item is counted separately,
                    // e.g. sizes of 100 and unknown give 100 bytes plus one unknown.
                    var srcSize = vm.SourceSizeBytes >= 0 ? vm.SourceSizeBytes : vm.TargetSizeBytes;
                    if (srcSize < 0) sizeToTargetUnknown++;
                    else sizeToTargetBytes += srcSize;
                    break;
                case DiffAction.RestoreToSource:
                    countToSource++;
                    // Only rows that would be restored to the source are offered for single-file
                    // fetching.
                    fetchable.Add(vm);
                    var tgtSizeToRestore = vm.TargetSizeBytes >= 0 ? vm.TargetSizeBytes : vm.SourceSizeBytes;
                    if (tgtSizeToRestore < 0) sizeToSourceUnknown++;
                    else sizeToSourceBytes += tgtSizeToRestore;
                    break;
                case DiffAction.Delete:
                case DiffAction.Recycle:
                    countToRemove++;
                    var tgtSize = vm.TargetSizeBytes >= 0 ? vm.TargetSizeBytes : vm.SourceSizeBytes;
                    if (tgtSize < 0) sizeToRemoveUnknown++;
                    else sizeToRemoveBytes += tgtSize;
                    break;
                case DiffAction.Conflict:
                    countConflict++;
                    break;
                case DiffAction.Excluded:
                    countExcluded++;
                    break;
                default:
                    // Every action not matched above counts as unchanged.
                    countUnchanged++;
                    break;
            }
        }

        var stats = new DiffGridStats
        {
            CountToTarget = countToTarget,
            CountToSource = countToSource,
            CountRemoval = countToRemove,
            CountConflict = countConflict,
            CountUnchanged = countUnchanged,
            CountExcluded = countExcluded,
            SizeToTarget = FormatBucket(sizeToTargetBytes, sizeToTargetUnknown),
            SizeToSource = FormatBucket(sizeToSourceBytes, sizeToSourceUnknown),
            SizeRemoval = FormatBucket(sizeToRemoveBytes, sizeToRemoveUnknown),
            ByPath = byPath
        };

        return new PreparedDiff(rows, summary, stats, fetchable);
    }

    /// <summary>
    /// Fills an existing grid for a run, using the same row building as the comparison; the grid is
    /// not added to TargetDiffs and the cache is not touched. After ConfigureAwait(false) the UI
    /// work is explicitly sent back through the dispatcher.
    /// </summary>
    private async Task PopulateRunGridAsync(
        TargetDiffViewModel grid,
        DiffResult diff,
        BackupProfile profile,
        TargetSpec spec,
        TargetEditorViewModel target,
        string? pwd,
        CancellationToken ct)
    {
        var prepared = await Task.Run(() =>
            BuildDiffRows(diff, profile, spec, target.IsSingleArchive, this), ct).ConfigureAwait(false);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            WireFetchCommands(prepared.FetchableRows, grid, spec, pwd, profile.Sources[0]);
            grid.Populate(target.DisplaySummary, prepared.Rows, IsDiffFilterRowVisible, prepared.Stats);
        });
    }

    /// <summary>
    /// On the UI thread, marks the grid's rows as running and returns a batched progress that
    /// applies file events to those rows in groups. Each call must be paired with EndRunGridAsync
    /// on the same grid.
    /// </summary>
    private async Task<BatchedDispatcherProgress<FileRunEvent>> BeginRunGridAsync(TargetDiffViewModel grid)
    {
        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            grid.Rows.BeginRun();
            return new BatchedDispatcherProgress<FileRunEvent>(events => grid.Rows.ApplyRunEvents(events));
        });
    }

    private static async Task EndRunGridAsync(
        TargetDiffViewModel grid,
        BatchedDispatcherProgress<FileRunEvent> pump)
    {
        // The pump is disposed before the rows leave run mode, both within one UI dispatch.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            pump.Dispose();
            grid.Rows.EndRun();
        });
    }

    /// <summary>
    /// Gives every fetchable row this view model as its exclusion menu and a fetch command if the
    /// row allows fetching. The command marks the row busy, copies the file back and tells the
    /// grid; a failure is logged with the row's path and the row stays as it was.
    /// </summary>
    private void WireFetchCommands(
        IReadOnlyList<DiffItemViewModel> fetchableRows,
        TargetDiffViewModel targetDiff,
        TargetSpec spec,
        string? password,
        string sourceRoot)
    {
        foreach (var item in fetchableRows)
        {
            item.ExclusionMenu = this;
            if (!item.CanFetch)
                continue;

            item.FetchCommand = new AsyncRelayCommand(async () =>
            {
                item.IsBusy = true;
                try
                {
                    await FetchSingleFileAsync(item, spec, password, sourceRoot);
                    targetDiff.NotifyFetched(item);
                }
                catch (Exception ex)
                {
                    Log(Localization.Strings.Get("Log_ErrorPrefix") + item.RelativePath + ": " + ex.Message);
                }
                finally { item.IsBusy = false; }
            });
        }
    }

    /// <summary>
    /// Copies one file from the target back into the source root. The target path is mapped to its
    /// physical name and opened with the target's encryption and password. The copy keeps the
    /// target's last write time, or the current time if the target side is missing. The cached
    /// diffs no longer match the source afterwards, so they are cleared; exceptions reach the fetch
    /// command, which logs them.
    /// </summary>
    private async Task FetchSingleFileAsync(DiffItemViewModel item, TargetSpec spec, string? pwd, string sourceRoot)
    {
        var targetTuning = TargetSystemDetector.Resolve(spec);
        var tgt = _factory.CreateTargetSource(spec.Path, spec.Encryption, pwd);
        var src = _factory.CreateSourceSinkForRestore(sourceRoot, targetTuning.BufferSizeBytes);
        var physPath = tgt.MapPhysicalPath(item.RelativePath);
        using var content = await tgt.OpenReadAsync(physPath, CancellationToken.None);
        var lastWrite = item.Item.Target?.LastWriteTimeUtc ?? DateTimeOffset.UtcNow;
        await src.WriteAsync(content, item.RelativePath, lastWrite, null, CancellationToken.None);
        Log(Ixtatra.App.Localization.Strings.Format("Log_FetchSingle", item.RelativePath));
        InvalidateSimulationCache();
    }
}
