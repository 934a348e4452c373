using System.IO;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Ixtatra.App.Localization;
using Ixtatra.App.Services;
using Ixtatra.App.Views;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Conflicts;
using Ixtatra.Core.Filtering;
using Ixtatra.Core.History;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Resilience;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;
using Ixtatra.Infrastructure.Detection;
using Ixtatra.Infrastructure.Manifest;
using Ixtatra.Infrastructure.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable, IRowExclusionMenu
{
    private PathFilter BuildFilter(BackupProfile profile)
    {
        // Only the per-job rules + the global cross-job rules apply.
        return PathFilter.Create(profile.Exclusions.Concat(_appSettings.GlobalExclusions));
    }

    private void AddExclusionFromRow(DiffItemViewModel? row, ExclusionScope scope)
    {
        if (row is null || SelectedJob is null) return;

        // The chosen menu entry decides which part of the row becomes the rule.
        (ExclusionKind kind, string? pattern) = scope switch
        {
            ExclusionScope.File   => (ExclusionKind.Path,    row.RelativePath),
            ExclusionScope.Folder => (ExclusionKind.Path,    row.HasFolder ? row.FolderPath : null),
            ExclusionScope.Parent => (ExclusionKind.Path,    row.ParentFolderPath),
            ExclusionScope.Pattern=> (ExclusionKind.GlobPattern, row.ExtensionGlob),
            _                     => (ExclusionKind.Path,    null),
        };
        if (string.IsNullOrEmpty(pattern)) return;   // The row has nothing for this entry

        // Skip a rule the job already holds.
        bool alreadyInJob = SelectedJob.Exclusions.Any(e => e.Kind == kind && string.Equals(e.Pattern, pattern, StringComparison.OrdinalIgnoreCase));
        if (!alreadyInJob)
        {
            SelectedJob.Exclusions.Add(new ExclusionRuleViewModel { Kind = kind, Pattern = pattern });
            SelectedJob.NotifyExclusionsChanged();
            MarkDirty();
            Log(Strings.Format("Log_ExclusionAddedFormat", pattern));
        }

        RefreshExclusions();
    }

    /// <summary>Exclusions changed: invalidate the diff cache and re-simulate (when idle and a job can run).</summary>
    private void RefreshExclusions()
    {
        InvalidateSimulationCache();
        if (!IsBusy && CanRunJob()) _ = SimulateAsync();
    }

    /// <summary>All relative paths currently in the diff (all target grids combined).</summary>
    private IReadOnlyList<string> CurrentDiffPaths()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var diff in TargetDiffs)
            foreach (var item in diff.Rows.AllItems)
                set.Add(item.RelativePath);
        return set.ToList();
    }

    private async Task OpenExclusionEditorAsync()
    {
        if (_ownerWindow is null || SelectedJob is null) return;
        var vm = new ExclusionRulesViewModel(
            SelectedJob.Exclusions,
            _appSettings.GlobalExclusions.Select(ExclusionRuleViewModel.FromRule),
            CurrentDiffPaths());
        bool ok = await ExclusionRulesWindow.ShowAsync(_ownerWindow, vm);
        if (!ok) return;

        // Copy the edited job rules back (skip blanks).
        SelectedJob.Exclusions.Clear();
        foreach (var r in vm.JobRules)
            if (!string.IsNullOrWhiteSpace(r.Pattern)) SelectedJob.Exclusions.Add(r.Clone());
        SelectedJob.NotifyExclusionsChanged();
        MarkDirty();

        _appSettings = _appSettings with
        {
            GlobalExclusions = [.. vm.GlobalRules.Where(r => !string.IsNullOrWhiteSpace(r.Pattern)).Select(r => r.ToRule())],
        };
        await SaveAppSettingsAsync();
        Log(Strings.Format("Log_ExclusionsUpdatedFormat", SelectedJob.Exclusions.Count, _appSettings.GlobalExclusions.Count));
        RefreshExclusions();
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes < 1024) return $"{bytes:N0} B";
        if (bytes < 1024L * 1024) return $"{bytes / 1024.0:N1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):N1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):N2} GB";
    }

    /// <summary>Derives a run's status from its failures and the work it completed.</summary>
    private static RunStatus DeriveRunStatus(RunReport report)
    {
        if (report.Failures.Count == 0) return RunStatus.Success;
        if (report.Copied + report.Restored > 0) return RunStatus.PartialFailure;
        return RunStatus.Failed;
    }

    /// <summary>Builds a run-history record from a completed backup/restore RunReport.
    /// A status override replaces the status derived from the report.</summary>
    private static RunRecord BuildRunRecord(RunReport report, RunMode mode, RunStatus? statusOverride = null)
    {
        var elapsed = report.FinishedUtc - report.StartedUtc;
        long elapsedMs = (long)Math.Max(0, elapsed.TotalMilliseconds);
        double elapsedSec = elapsed.TotalSeconds;
        double throughputMbps = elapsedSec > 0 && report.ProcessedBytes > 0
            ? (report.ProcessedBytes / elapsedSec) / (1024.0 * 1024.0)
            : 0;

        var stats = new RunStats(
            Considered:     report.Total,
            Copied:         report.Copied,
            SkippedFiles:   report.Skipped,
            FailedFiles:    report.Failures.Count,
            Restored:       report.Restored,
            TotalBytes:     report.TotalBytes,
            ProcessedBytes: report.ProcessedBytes,
            ThroughputMBps: Math.Round(throughputMbps, 2));

        // Cap stored failure messages to keep history lines reasonable.
        var failures = report.Failures
            .Take(10)
            .Select(f => Truncate(f.RelativePath + ": " + f.Message, 240))
            .ToArray();

        return new RunRecord(
            RunId:        RunRecord.NewId(report.StartedUtc == default ? DateTime.UtcNow : report.StartedUtc),
            StartedUtc:   report.StartedUtc == default ? DateTime.UtcNow.AddMilliseconds(-elapsedMs) : report.StartedUtc,
            FinishedUtc:  report.FinishedUtc == default ? DateTime.UtcNow : report.FinishedUtc,
            DurationMs:   elapsedMs,
            Status:       statusOverride ?? DeriveRunStatus(report),
            Mode:         mode,
            Stats:        stats,
            Failures:     failures,
            HostName:     Environment.MachineName,
            AppVersion:   Version);
    }

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..(max - 1)] + "…";

    private static async Task PersistRunRecordAsync(string targetPath, bool isSingleArchive, RunRecord record, CancellationToken ct)
    {
        try
        {
            var store = new RunHistoryStore(TargetMetadataPaths.RunHistoryPath(targetPath, isSingleArchive));
            await store.AppendAsync(record, ct).ConfigureAwait(false);
        }
        catch
        {
            // History persistence is observability; never fail a successful run because of it.
        }
    }

    /// <summary>
    /// Best-effort load of the target's prior manifest entries; null when the
    /// manifest is missing or cannot be read.
    /// </summary>
    private static async Task<IReadOnlyList<ManifestEntry>?> TryLoadManifestEntriesAsync(
        string targetPath, bool isSingleArchive, EncryptionSettings encryption, string? password, CancellationToken ct)
    {
        try
        {
            var store = new ManifestStore(targetPath, isSingleArchive, encryption, password);
            return (await store.LoadAsync(ct).ConfigureAwait(false))?.Entries;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the target's manifest. Merge precedence per path:
    /// <c>report.WrittenEntries</c> (this run's adds + updates) → for mirror
    /// targets, diff items with both sides present that this run didn't write →
    /// prior saved manifest entries still present on the source. Best-effort.
    /// </summary>
    internal static async Task PersistManifestAsync(
        string targetPath, bool isSingleArchive, EncryptionSettings encryption, string? password,
        RunReport? report, IReadOnlyCollection<string>? sourcePaths, string runId, CancellationToken ct,
        DiffResult? diff = null, CompressionSettings? compression = null)
    {
        try
        {
            var store = new ManifestStore(targetPath, isSingleArchive, encryption, password);
            var prior = await store.LoadAsync(ct).ConfigureAwait(false);

            // 1) This run's written entries (adds + updates) win.
            var merged = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
            if (report is not null)
                foreach (var e in report.WrittenEntries)
                    merged[e.RelativePath] = e;

            // 1b) Mirror targets only: diff items present on both sides that this
            // run didn't write; they stand as they are on the target, without a hash.
            if (diff is not null && !isSingleArchive)
                foreach (var item in diff.Items)
                    if (item.Target is not null && item.Source is not null
                        && !merged.ContainsKey(item.RelativePath))
                    {
                        merged[item.RelativePath] = new ManifestEntry(
                            item.RelativePath,
                            item.Target.Size,
                            item.Target.LastWriteTimeUtc.UtcDateTime,
                            ContentHash: "",
                            Algorithm: compression?.Algorithm ?? CompressionAlgorithm.Zstd,
                            Level: compression?.Level ?? 6);
                    }

            if (prior is not null && sourcePaths is not null)
            {
                // 2) Prior manifest fills in source paths not covered this run.
                // If the current entry lacks ContentHash but the prior has one and the
                // file's size and time are the prior's, adopt the prior's hash, algorithm
                // and level; an entry for a file that changed since stays without a hash.
                foreach (var pe in prior.Entries)
                {
                    if (merged.TryGetValue(pe.RelativePath, out var current))
                    {
                        if (string.IsNullOrEmpty(current.ContentHash) && !string.IsNullOrEmpty(pe.ContentHash)
                            && current.Size == pe.Size && current.LastWriteUtc == pe.LastWriteUtc)
                            merged[pe.RelativePath] = current with
                            {
                                ContentHash = pe.ContentHash,
                                Algorithm = pe.Algorithm,
                                Level = pe.Level,
                            };
                    }
                    else if (sourcePaths.Contains(pe.RelativePath))
                    {
                        merged[pe.RelativePath] = pe;
                    }
                }
            }
            var entries = merged.Values.OrderBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray();
            var manifest = new TargetManifest(
                2, DateTime.UtcNow, runId, encryption.Mode, encryption.FileExtension, encryption.AesKeySize,
                HashAlgorithmKind.Xxhash3_128, entries);
            await store.SaveAsync(manifest, ct).ConfigureAwait(false);
        }
        catch
        {
            // A manifest write failure must not fail an otherwise-successful backup.
        }
    }

    private async Task RunBackupAsync()
    {
        // Multi-target: runs in PARALLEL — each target scans+copies independently,
        // bounded by MaxDegreeOfParallelism = list count. Per-target prompts
        // serialize on a gate so dialogs don't stack.
        string? validationError;
        if (!ValidateBeforeRun(out validationError))
        {
            Log(Strings.Get("Log_ErrorPrefix") + validationError);
            return;
        }

        var job = SelectedJob!;
        var profile = job.ToProfile();

        _ = Status.ReloadAsync();
        IsBusy = true;
        StatusText = job.Targets.Count > 1
            ? Strings.Format("StatusBar_BackupRunningParallelFormat", job.Targets.Count)
            : Strings.Get("StatusBar_BackupRunning");
        CurrentRunKind = RunKind.Backup;
        LastBackupSummary = "";
        BackupError = "";

        // Backup reuses the diff grid. A mirror target's grid from the latest
        // Simulate is reused while its cached diff is still valid; otherwise a
        // fresh blank grid is created.
        var gridForTarget = new Dictionary<Guid, TargetDiffViewModel>();
        var reusedGrid = new HashSet<Guid>();
        foreach (var t in job.Targets)
        {
            if (!t.IsSingleArchive && _simGridByTarget.TryGetValue(t.Id, out var prior)
                && TryGetCachedDiff(t.Id, out _) is not null)
            {
                gridForTarget[t.Id] = prior;        // accumulate per-row Result into the same grid
                reusedGrid.Add(t.Id);
            }
            else
            {
                gridForTarget[t.Id] = new TargetDiffViewModel { TargetId = t.Id };
            }
        }
        TargetDiffs.Clear();
        foreach (var t in job.Targets) TargetDiffs.Add(gridForTarget[t.Id]);
        SelectedTargetDiff = TargetDiffs.FirstOrDefault();
        HasDiff = true;

        Failures.Clear();
        ProgressFraction = 0;
        ProgressLabel = "";
        EtaLabel = "";
        CurrentOperationPath = "";
        _runStartedAt = DateTime.Now;
        _lastEtaUpdate = DateTime.MinValue;
        _lastBytesProcessed = 0;

        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Per-target latest progress; the sum drives the overall bar so N parallel
        // targets don't race/overwrite each other's progress display.
        _targetProgress.Clear();
        _runProgress = new DispatcherProgress<RunProgress>(UpdateProgress);
        _runTargetCount = job.Targets.Count;
        // Serialize per-target prompts so parallel targets don't stack dialogs/banners.
        var promptGate = new SemaphoreSlim(1, 1);

        // Diffs computed for the delete prompt, reused by the per-target runs.
        var preComputedDiffs = new System.Collections.Concurrent.ConcurrentDictionary<Guid, DiffResult>();

        // OnlyOnTarget = Remove: all paths are batched into ONE dialog per run
        // (never per file). Cancel aborts the WHOLE backup (not just this target);
        // a failure before the dialog fails the run below like a target's failure.
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? promptFailure = null;
        if (profile.OnlyOnTarget == OnlyOnTargetPolicy.Remove && _ownerWindow is not null)
        {
            try
            {
                var samples = new List<string>();
                bool anyHardDelete = false;
                int total = 0;
                foreach (var t in job.Targets)
                {
                    if (t.IsSingleArchive) continue;
                    var spec = t.ToTargetSpec();
                    var pwd = t.NeedsPassword ? t.Password : null;
                    EnsureTargetReady(spec);
                    DiffResult? diff = TryGetCachedDiff(t.Id, out var simAge);
                    if (diff is null)
                    {
                        var diffProgress = new DispatcherProgress<DiffProgress>(f => DiffScanStatus = Strings.Format("DiffProgress_ScanningFormat",
                            $"[{Path.GetFileName(spec.Path)}]", f.SourceScanned, f.TargetScanned));
                        var manifestHint = await TryLoadManifestEntriesAsync(spec.Path, false, spec.Encryption, pwd, token);
                        diff = await Task.Run(() => ComputeTargetDiffAsync(profile, spec, pwd, manifestHint, diffProgress, token), token);
                    }
                    else
                    {
                        Log(Strings.Format("Log_DiffReusedFormat", spec.Path,
                            FormatDuration(simAge)));
                    }
                    // The per-target backup below reuses this diff.
                    preComputedDiffs[t.Id] = diff;

                    foreach (var d in diff.Items)
                        if (d.Kind == DiffKind.TargetMissingFromSource)
                        {
                            total++;
                            if (samples.Count < 50) samples.Add($"[{Path.GetFileName(spec.Path)}] {d.RelativePath}");
                        }
                    // A target without a usable recycle bin deletes for good.
                    if (spec.RecycleBin?.Enabled != true) anyHardDelete = true;
                }
                if (total > 0 && !await DeleteConfirmDialog.ShowAsync(_ownerWindow, samples, total, recycleMode: !anyHardDelete))
                {
                    StatusText = Strings.Get("StatusBar_Cancelled");
                    IsBusy = false; _cts?.Dispose(); _cts = null; promptGate.Dispose();
                    // Prompt cancelled — no backup ran, so don't record one (and never
                    // leave the modal "elapsed"/ETA counter ticking after it closes).
                    _runStartedAt = null; EtaLabel = ""; DiffScanStatus = ""; CurrentRunKind = RunKind.None;
                    return; // user chose Cancel — abort the ENTIRE backup
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { promptFailure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
        }

        var run = new TargetRunContext
        {
            Job = job,
            Profile = profile,
            GridForTarget = gridForTarget,
            ReusedGrid = reusedGrid,
            PreComputedDiffs = preComputedDiffs,
            PromptGate = promptGate,
        };

        try
        {
            promptFailure?.Throw();
            await Parallel.ForEachAsync(
                Enumerable.Range(0, job.Targets.Count),
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, job.Targets.Count), CancellationToken = token },
                async (i, ct) => await RunTargetAsync(run, i, ct).ConfigureAwait(false)).ConfigureAwait(true);

            DiffScanStatus = "";
            await SaveAllRememberedPasswordsAsync();
            StatusText = Strings.Format("StatusBar_BackupDoneFormatExt", run.TotalCopied, run.TotalRestored, run.TotalDeleted, run.TotalSkipped, run.TotalFailures);
            LastBackupSummary = BuildRunSummary((int)run.TotalCopied, (int)run.TotalSkipped, (int)run.TotalRestored, (int)run.TotalFailures);
            Log(StatusText);
            _ = Status.ReloadAsync();
        }
        catch (OperationCanceledException)
        {
            StatusText = Strings.Get("StatusBar_Cancelled");
            Log(Strings.Get("Log_BackupCancelled"));
        }
        catch (Exception ex)
        {
            StatusText = Strings.Get("StatusBar_Error");
            BackupError = ex is TargetUnreachableException tuex ? tuex.Message : Strings.Format("Log_BackupFailedFormat", ex.Message);
            Log(BackupError);
        }
        finally
        {
            // Any cached simulation was produced against the pre-backup target/
            // manifest state — the next Simulate must recompute.
            InvalidateSimulationCache();
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
            promptGate.Dispose();
            _runProgress = null;
            _runStartedAt = null;
            EtaLabel = "";
            DiffScanStatus = "";
            CurrentRunKind = RunKind.None;
        }
    }

    private async Task RunRestoreAsync()
    {
        if (SelectedJob is null || RestoreFromTarget is null)
        {
            Log(Strings.Get("Log_NoTargetSelected"));
            return;
        }
        if (string.IsNullOrWhiteSpace(RestoreToPath))
        {
            Log(Strings.Get("Log_RestorePathMissing"));
            return;
        }

        var selectedTarget = RestoreFromTarget;
        if (selectedTarget.NeedsPassword && string.IsNullOrEmpty(selectedTarget.Password))
        {
            Log(Strings.Get("Log_PasswordMissing"));
            return;
        }

        _ = Status.ReloadAsync();
        IsBusy = true;
        StatusText = Strings.Get("StatusBar_RestoreRunning");
        CurrentRunKind = RunKind.Restore;
        LastRestoreSummary = "";
        Failures.Clear();
        ProgressFraction = 0;
        ProgressLabel = "";
        EtaLabel = "";
        CurrentOperationPath = "";
        _runStartedAt = DateTime.Now;
        _lastEtaUpdate = DateTime.MinValue;
        _lastBytesProcessed = 0;

        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            var spec = selectedTarget.ToTargetSpec();
            var tuning = TargetSystemDetector.Resolve(spec);
            var pwd = selectedTarget.NeedsPassword ? selectedTarget.Password : null;

            Directory.CreateDirectory(RestoreToPath);

            var uiProgress = new DispatcherProgress<RunProgress>(UpdateProgress);

            RunReport report;
            if (selectedTarget.IsSingleArchive)
            {
                report = await Task.Run(() => _archiveRunner.ExtractAsync(spec.Path, pwd, RestoreToPath, uiProgress, token), token);
            }
            else
            {
                var targetSource = _factory.CreateTargetSource(spec.Path, spec.Encryption, pwd);
                var restoreSink = _factory.CreateSourceSinkForRestore(RestoreToPath, tuning.BufferSizeBytes);
                var retryPolicy = RetryPolicy.FromTuning(tuning.MaxRetries, tuning.RetryInitialDelayMs);
                if (RestoreIncremental)
                {
                    var profile = SelectedJob.ToProfile();
                    var diffProgress = new DispatcherProgress<DiffProgress>(p =>
                        DiffScanStatus = Strings.Format("DiffProgress_RestoreFormat",
                            p.SourceScanned, p.TargetScanned));
                    report = await Task.Run(() => _restoreCoord.RunIncrementalAsync(
                        RestoreToPath,
                        spec.Path,
                        targetSource,
                        restoreSink,
                        profile.Comparison,
                        profile.Conflict,
                        tuning.Parallelism,
                        uiProgress,
                        token,
                        retryPolicy,
                        diffProgress: diffProgress), token);
                    DiffScanStatus = "";
                }
                else
                {
                    report = await Task.Run(() => _restoreCoord.RunAsync(
                        spec.Path,
                        targetSource,
                        restoreSink,
                        parallelism: tuning.Parallelism,
                        progress: uiProgress,
                        ct: token,
                        retryPolicy: retryPolicy), token);
                }
            }

            foreach (var failure in report.Failures)
                Failures.Add(new FailureItemViewModel(failure));

            StatusText = Strings.Format("StatusBar_RestoreDoneFormat", report.Restored, report.Failures.Count);
            _lastBytesProcessed = report.ProcessedBytes;
            LastRestoreSummary = BuildRunSummary(0, 0, report.Restored, report.Failures.Count);
            Log(StatusText);
            await PersistRunRecordAsync(spec.Path, selectedTarget.IsSingleArchive, BuildRunRecord(report, RunMode.Restore), CancellationToken.None);
            _ = Status.ReloadAsync();
        }
        catch (OperationCanceledException)
        {
            StatusText = Strings.Get("StatusBar_Cancelled");
            Log(Strings.Get("Log_RestoreCancelled"));
        }
        catch (Exception ex)
        {
            StatusText = Strings.Get("StatusBar_Error");
            Log(Strings.Format("Log_RestoreFailedFormat", ex.Message));
        }
        finally
        {
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
            _runStartedAt = null;
            EtaLabel = "";
            CurrentRunKind = RunKind.None;
        }
    }
}
