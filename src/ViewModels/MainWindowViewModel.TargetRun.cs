/*
 * Runs one backup target of a multi-target run and adds its results to the run's shared totals. A
 * single-archive target is diffed only when its grid was not reused, then rewritten by the archive
 * runner. A per-file target gets a diff, a low-space warning, recycle-bin cleanup, serialized
 * conflict prompts and a run through the coordinator. Both paths open the grid pump before
 * copying, close it in a finally block, post failures to the UI thread, and persist a run record
 * and then the manifest. Per-target progress is kept by index and summed, and checkpoints merge
 * written entries into the stored manifest during the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Ixtatra.App.Localization;
using Ixtatra.App.Services;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Conflicts;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.History;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Resilience;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;
using Ixtatra.Infrastructure.Detection;
using Ixtatra.Infrastructure.Manifest;

namespace Ixtatra.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable, IRowExclusionMenu
{
    /// <summary>
    /// Reserve on top of the estimated copy volume below which a low-space warning is logged.
    /// </summary>
    private const long FreeSpaceReserveBytes = 500L * 1024 * 1024;

    /// <summary>
    /// State shared by all targets of one run.
    /// </summary>
    private sealed class TargetRunContext
    {
        public required JobEditorViewModel Job { get; init; }
        public required BackupProfile Profile { get; init; }
        /// <summary>
        /// Keyed by target Id; every target reaching RunTargetAsync must have an entry, since both
        /// paths index it directly.
        /// </summary>
        public required IReadOnlyDictionary<Guid, TargetDiffViewModel> GridForTarget { get; init; }
        /// <summary>
        /// Ids whose grid is already filled; for these the archive path skips its diff, and the
        /// per-file path skips grid population.
        /// </summary>
        public required IReadOnlySet<Guid> ReusedGrid { get; init; }
        /// <summary>
        /// Checked first by the per-file path, ahead of the cached diff and a fresh scan.
        /// </summary>
        public required IReadOnlyDictionary<Guid, DiffResult> PreComputedDiffs { get; init; }
        /// <summary>
        /// Held for all of one target's conflict questions, so prompts from targets running at once
        /// do not interleave.
        /// </summary>
        public required SemaphoreSlim PromptGate { get; init; }

        /// <summary>
        /// Plain fields rather than properties so Interlocked.Add can take them by ref while
        /// several targets add at once.
        /// </summary>
        public long TotalCopied;
        public long TotalSkipped;
        public long TotalRestored;
        public long TotalDeleted;
        public long TotalFailures;
    }

    /// <summary>
    /// The index i selects the target and keys its progress slot. When the per-file run is
    /// canceled, the partial results are still persisted before an OperationCanceledException is
    /// thrown.
    /// </summary>
    private async Task RunTargetAsync(TargetRunContext run, int i, CancellationToken ct)
    {
        var target = run.Job.Targets[i];
        var spec = target.ToTargetSpec();
        var tuning = TargetSystemDetector.Resolve(spec);
        var systemType = TargetSystemDetector.ResolveSystemType(spec);
        // The password is passed on only for targets that need one; everything downstream receives
        // null otherwise.
        string? pwd = target.NeedsPassword ? target.Password : null;
        EnsureTargetReady(spec);
        // The lambda captures i, so each target's reports overwrite only its own slot in
        // _targetProgress.
        var perTargetProgressReport = new DelegateProgress<RunProgress>(progress => ReportTargetProgress(i, progress));

        if (target.IsSingleArchive)
        {
            var archiveCompression = run.Profile.CompressionFor(spec);
            Log(Strings.Format("Log_TargetHeaderArchiveFormat", i + 1, spec.Path, OptionDescriptors.DescribeSystemType(systemType), DescribeCompression(archiveCompression)));

            var archiveGrid = run.GridForTarget[target.Id];
            IReadOnlyList<ManifestEntry>? archiveManifestHint = null;
            HashSet<string>? archiveSourcePaths = null;
            // With a reused grid no diff is computed here, so the manifest hint and source paths
            // stay null for the runner and for PersistManifestAsync.
            if (!run.ReusedGrid.Contains(target.Id))
            {
                // Diffed with no manifest hint and no progress reporter.
                DiffResult archiveDiff = await Task.Run(() => ComputeTargetDiffAsync(run.Profile, spec, pwd, null, null, ct), ct).ConfigureAwait(false);
                await PopulateRunGridAsync(archiveGrid, archiveDiff, run.Profile, spec, target, pwd, ct).ConfigureAwait(false);
                // Paths that exist in the source, compared case-insensitively, for the manifest
                // written after the run.
                archiveSourcePaths = archiveDiff.Items
                    .Where(it => it.Source is not null)
                    .Select(it => it.RelativePath)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                archiveManifestHint = await TryLoadManifestEntriesAsync(spec.Path, true, spec.Encryption, pwd, ct).ConfigureAwait(false);
            }

            // The pump is opened before the run and closed in the finally block, even when the
            // archive run throws.
            var archivePump = await BeginRunGridAsync(archiveGrid).ConfigureAwait(false);
            RunReport archiveReport;
            try
            {
                archiveReport = await Task.Run(
                    () => RunArchiveTargetAsync(run.Profile, spec, pwd, archiveCompression, archiveManifestHint, archivePump, perTargetProgressReport, ct),
                    ct).ConfigureAwait(false);
            }
            finally
            {
                await EndRunGridAsync(archiveGrid, archivePump).ConfigureAwait(false);
            }

            // The archive path adds copied, skipped and failure counts only; restored and deleted
            // totals get nothing from it.
            Interlocked.Add(ref run.TotalCopied, archiveReport.Copied);
            Interlocked.Add(ref run.TotalSkipped, archiveReport.Skipped);
            Interlocked.Add(ref run.TotalFailures, archiveReport.Failures.Count);
            // AddFailure changes the Failures collection, so each failure is posted to the UI
            // thread rather than added from this worker.
            foreach (var failure in archiveReport.Failures)
                Dispatcher.UIThread.Post(() => AddFailure(spec.Path, failure));

            Log(Strings.Format("Log_TargetArchiveReportFormat", spec.Path, archiveReport.Copied, archiveReport.Failures.Count));
            // A null status leaves the choice to BuildRunRecord; only the canceled per-file path
            // passes Cancelled.
            var archiveRecord = BuildRunRecord(archiveReport, RunMode.Backup, null);
            await PersistRunRecordAsync(spec.Path, true, archiveRecord, ct).ConfigureAwait(false);
            // The manifest is tagged with the RunId of the record just saved.
            await PersistManifestAsync(spec.Path, true, spec.Encryption, pwd, archiveReport, archiveSourcePaths, archiveRecord.RunId, ct, null, null).ConfigureAwait(false);
            return;
        }

        var diffProgress = new DispatcherProgress<DiffProgress>(progress => ReportDiffProgress(i, progress));
        // Loaded once, this hint both seeds the diff scan and backs the recycle bin's hash lookup.
        var manifestHint = await TryLoadManifestEntriesAsync(spec.Path, false, spec.Encryption, pwd, ct).ConfigureAwait(false);

        RecycleBin? recycleBin = null;
        // The bin stays null unless the target enables it, and the sink then gets null.
        if (spec.RecycleBin?.Enabled ?? false)
        {
            Func<string, string?>? hashLookup = null;
            if (manifestHint is not null)
            {
                // Paths are matched case-insensitively; the lookup returns null for a path the
                // manifest does not list.
                var lookup = manifestHint.ToDictionary(e => e.RelativePath, e => e.ContentHash, StringComparer.OrdinalIgnoreCase);
                hashLookup = path => lookup.TryGetValue(path, out var hash) ? hash : null;
            }
            recycleBin = new RecycleBin(spec.Path, hashLookup);
        }

        var compression = run.Profile.CompressionFor(spec);
        var sink = _factory.CreateTargetSink(spec.Path, spec.Encryption, pwd, tuning.BufferSizeBytes, compression, recycleBin);
        var targetSource = _factory.CreateTargetSource(spec.Path, spec.Encryption, pwd);
        // The restore sink writes into the profile's first source and uses the target's buffer
        // size.
        var sourceSinkForRestore = _factory.CreateSourceSinkForRestore(run.Profile.Sources[0], tuning.BufferSizeBytes);

        // Without a recycle bin the header ends in an empty suffix.
        string recycleSuffix = recycleBin is not null
            ? Strings.Format("Log_RecycleSuffixFormat", spec.RecycleBin!.EffectiveRetentionDays)
            : "";
        Log(Strings.Format(
            "Log_TargetHeaderPerFileFormat",
            i + 1,
            spec.Path,
            OptionDescriptors.DescribeSystemType(systemType),
            tuning.BufferSizeBytes / 1024,
            tuning.Parallelism,
            tuning.MaxRetries,
            tuning.RetryInitialDelayMs,
            DescribeCompression(compression),
            recycleSuffix));

        DiffResult diff;
        // Diff priority: a precomputed diff, then a cached one (logged with its age), then a fresh
        // scan with the manifest hint and progress.
        if (run.PreComputedDiffs.TryGetValue(target.Id, out var preComputed))
        {
            diff = preComputed;
        }
        else
        {
            DiffResult? cached = TryGetCachedDiff(target.Id, out TimeSpan cachedAge);
            if (cached is not null)
            {
                diff = cached;
                Log(Strings.Format("Log_DiffReusedFormat", spec.Path, FormatDuration(cachedAge)));
            }
            else
            {
                diff = await Task.Run(() => ComputeTargetDiffAsync(run.Profile, spec, pwd, manifestHint, diffProgress, ct), ct).ConfigureAwait(false);
            }
        }

        // Warns, without stopping, when free space is below the copy volume plus 500 MB: with 2 GB
        // free and 1.8 GB of SourceOnly, SourceNewer and Conflict sources, 2.3 GB is needed, so it
        // warns. Any exception here is ignored.
        try
        {
            // A path with no root gives an empty root and skips the check.
            string? root = Path.GetPathRoot(Path.GetFullPath(spec.Path));
            if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
            {
                var drive = new DriveInfo(root);
                // A drive that is not ready skips the check.
                if (drive.IsReady)
                {
                    long free = drive.AvailableFreeSpace;
                    long needed = diff.Items
                        .Where(it => it.Kind is DiffKind.SourceOnly or DiffKind.SourceNewer or DiffKind.Conflict)
                        .Sum(it => it.Source?.Size ?? 0L);
                    if (free < needed + FreeSpaceReserveBytes)
                    {
                        Log(Strings.Format(
                            "Log_LowFreeSpaceFormat",
                            root,
                            FormatBytes(free),
                            FormatBytes(needed)));
                    }
                }
            }
        }
        catch
        {
        }

        // Before copying, bin folders past the retention age are purged; the ?. makes missing bin
        // settings count as no retention, and failures here are ignored.
        if (recycleBin is not null && spec.RecycleBin?.EffectiveRetentionDays > 0)
        {
            try
            {
                var cleanup = await recycleBin.CleanupAsync(spec.RecycleBin.EffectiveRetentionDays, ct).ConfigureAwait(false);
                if (cleanup.DeletedFolders > 0)
                {
                    Log(Strings.Format("Log_RecycleCleanupFormat", cleanup.DeletedFolders, FormatBytes(cleanup.FreedBytes)));
                }
            }
            catch
            {
            }
        }

        Dictionary<string, ConflictDecision>? decisions = null;
        // Under AlwaysAsk, each TargetNewer or Conflict item is asked in turn before any copying
        // starts.
        if (run.Profile.Conflict == ConflictPolicy.AlwaysAsk)
        {
            List<DiffItem> conflicts = diff.Items
                .Where(it => it.Kind is DiffKind.TargetNewer or DiffKind.Conflict)
                .ToList();
            if (conflicts.Count > 0)
            {
                await run.PromptGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // The prompt is told how many questions follow for this target.
                    _conflictPrompt.BeginRun(conflicts.Count);
                    decisions = new Dictionary<string, ConflictDecision>(StringComparer.OrdinalIgnoreCase);
                    foreach (DiffItem conflict in conflicts)
                    {
                        ct.ThrowIfCancellationRequested();
                        ConflictDecision decision = await _conflictPrompt.AskAsync(conflict, ct).ConfigureAwait(false);
                        if (decision == ConflictDecision.Cancel)
                        {
                            // A Cancel answer ends the target before its grid is filled or any
                            // file is written; the finally block still releases the gate.
                            throw new OperationCanceledException(ct);
                        }
                        // Answers are keyed case-insensitively by relative path; decisions stays
                        // null when the policy is not AlwaysAsk or there are no conflicts.
                        decisions[conflict.RelativePath] = decision;
                    }
                }
                finally
                {
                    run.PromptGate.Release();
                }
            }
        }

        var grid = run.GridForTarget[target.Id];
        if (!run.ReusedGrid.Contains(target.Id))
        {
            await PopulateRunGridAsync(grid, diff, run.Profile, spec, target, pwd, ct).ConfigureAwait(false);
        }

        var pump = await BeginRunGridAsync(grid).ConfigureAwait(false);
        var retryPolicy = RetryPolicy.FromTuning(tuning.MaxRetries, tuning.RetryInitialDelayMs);
        // Each checkpoint merges the entries written so far into the target's stored manifest.
        Func<IReadOnlyCollection<ManifestEntry>, Task> onCheckpoint =
            entries => PersistCheckpointAsync(spec.Path, spec.Encryption, pwd, entries, ct);

        bool canceled = false;
        RunReport report;
        try
        {
            report = await Task.Run(
                () => RunPerFileTargetAsync(
                    run.Profile,
                    spec,
                    tuning,
                    diff,
                    decisions,
                    sink,
                    targetSource,
                    sourceSinkForRestore,
                    retryPolicy,
                    pump,
                    perTargetProgressReport,
                    onCheckpoint,
                    ct),
                ct).ConfigureAwait(false);
        }
        catch (BackupCanceledException ex)
        {
            // A cancel inside the coordinator yields its partial report, so totals, record and
            // manifest are still written; the cancel is rethrown at the end.
            report = ex.PartialReport;
            canceled = true;
        }
        finally
        {
            await EndRunGridAsync(grid, pump).ConfigureAwait(false);
        }

        Interlocked.Add(ref run.TotalCopied, report.Copied);
        Interlocked.Add(ref run.TotalSkipped, report.Skipped);
        Interlocked.Add(ref run.TotalRestored, report.Restored);
        Interlocked.Add(ref run.TotalFailures, report.Failures.Count);
        foreach (var failure in report.Failures)
            Dispatcher.UIThread.Post(() => AddFailure(spec.Path, failure));

        Log(Strings.Format(
            "Log_TargetReportFormatExt",
            spec.Path,
            report.Copied,
            report.Skipped,
            report.Restored,
            report.Recycled,
            report.Deleted,
            report.Failures.Count));
        // Added after the log line; the order does not affect the sum.
        Interlocked.Add(ref run.TotalDeleted, report.Deleted);

        // Post-run cleanup is skipped on cancel, and its failures are logged rather than ignored.
        if (!canceled && recycleBin is not null && spec.RecycleBin!.EffectiveRetentionDays > 0)
        {
            try
            {
                var cleanup = await recycleBin.CleanupAsync(spec.RecycleBin.EffectiveRetentionDays, ct).ConfigureAwait(false);
                if (cleanup.DeletedFolders > 0)
                {
                    Log(Strings.Format("Log_RecycleCleanupFormat", cleanup.DeletedFolders, FormatBytes(cleanup.FreedBytes)));
                }
            }
            catch (Exception ex)
            {
                Log(Strings.Format("Log_RecycleCleanupFailedFormat", ex.Message));
            }
        }

        var record = BuildRunRecord(report, RunMode.Backup, canceled ? RunStatus.Cancelled : null);
        // After a cancel ct is already canceled, so persistence runs with None and can still
        // finish.
        CancellationToken persistToken = canceled ? CancellationToken.None : ct;
        await PersistRunRecordAsync(spec.Path, false, record, persistToken).ConfigureAwait(false);

        HashSet<string> sourcePaths = diff.Items
            .Where(it => it.Source is not null)
            .Select(it => it.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Unlike the archive path, the diff and compression go along with the manifest.
        await PersistManifestAsync(spec.Path, false, spec.Encryption, pwd, report, sourcePaths, record.RunId, persistToken, diff, compression).ConfigureAwait(false);

        if (canceled)
        {
            // Rethrown only after all persistence, so the caller still sees the target as
            // canceled.
            throw new OperationCanceledException(ct);
        }
    }
    // Latest progress per target of the running backup; their sum drives the overall bar.
    private readonly ConcurrentDictionary<int, RunProgress> _targetProgress = new();
    /// <summary>
    /// While this is null, progress is recorded per target but not reported.
    /// </summary>
    private DispatcherProgress<RunProgress>? _runProgress;
    /// <summary>
    /// Used for the "n of m" diff status and to decide whether failure paths get a target prefix.
    /// </summary>
    private int _runTargetCount;

    /// <summary>Thread-safe: records one target's progress and reports the sum of all targets.</summary>
    private void ReportTargetProgress(int targetIndex, RunProgress progress)
    {
        // Replaces this target's previous report, so the sum always uses each target's latest
        // state.
        _targetProgress[targetIndex] = progress;
        _runProgress?.Report(RunProgress.Sum(_targetProgress.Values));
    }

    /// <summary>
    /// Shows a 1-based number: index 0 of 3 targets reads as target 1 of 3.
    /// </summary>
    private void ReportDiffProgress(int targetIndex, DiffProgress progress) =>
        DiffScanStatus = FormatDiffProgress(progress, targetIndex + 1, _runTargetCount);

    /// <summary>Adds a failure to the list; with several targets the path names its target.</summary>
    private void AddFailure(string targetPath, RunFailure failure) =>
        Failures.Add(new FailureItemViewModel(_runTargetCount > 1
            ? failure with { RelativePath = $"[{Path.GetFileName(targetPath)}] {failure.RelativePath}" }
            : failure));

    /// <summary>The diff of the job's source against one target: the archive's listing for a single
    /// archive, else a scan seeded from the target's manifest entries the caller loaded (null: a physical scan).</summary>
    private async Task<DiffResult> ComputeTargetDiffAsync(
        BackupProfile profile, TargetSpec spec, string? pwd, IReadOnlyList<ManifestEntry>? manifestHint,
        IProgress<DiffProgress>? progress, CancellationToken ct)
    {
        // One filter serves both the archive listing and the per-file scan.
        var filter = BuildFilter(profile);
        // Branches on the encryption format's single-archive flag.
        if (spec.Encryption.Format.IsSingleArchive)
            return await _archiveRunner.ComputeDiffAsync(
                profile.Sources[0], spec.Path, pwd, profile.Comparison, ct, progress, filter).ConfigureAwait(false);

        // A new target source is created for every diff.
        var targetSource = _factory.CreateTargetSource(spec.Path, spec.Encryption, pwd);
        return await _diffOrch.ComputeAsync(
            profile.Sources[0], spec.Path, targetSource, profile.Comparison, ct, progress, manifestHint, filter).ConfigureAwait(false);
    }

    /// <summary>Rewrites one single-archive target from the source.</summary>
    private Task<RunReport> RunArchiveTargetAsync(
        BackupProfile profile, TargetSpec spec, string? pwd, CompressionSettings compression,
        IReadOnlyList<ManifestEntry>? manifestHint, IProgress<FileRunEvent> pump, IProgress<RunProgress> progress, CancellationToken ct) =>
        _archiveRunner.BackupAsync(profile, spec, BuildFilter(profile), pwd, compression, manifestHint, pump, progress, ct);

    /// <summary>Runs one per-file target's plan through the <see cref="BackupCoordinator"/>.</summary>
    private Task<RunReport> RunPerFileTargetAsync(
        BackupProfile profile, TargetSpec spec, TargetTuning tuning, DiffResult diff,
        Dictionary<string, ConflictDecision>? decisions, IFileSink sink, ITargetSource targetSource, IFileSink sourceSink,
        RetryPolicy retryPolicy, IProgress<FileRunEvent> pump, IProgress<RunProgress> progress,
        Func<IReadOnlyCollection<ManifestEntry>, Task> onCheckpoint, CancellationToken ct) =>
        _backupCoord.RunAsync(profile, spec, tuning, diff, decisions, sink, targetSource, sourceSink,
            retryPolicy, pump, progress, onCheckpoint, ct);

    /// <summary>Saves the manifest with the entries written so far, so an interrupted run keeps them.</summary>
    private static async Task PersistCheckpointAsync(
        string targetPath, EncryptionSettings encryption, string? password, IReadOnlyCollection<ManifestEntry> entries, CancellationToken ct)
    {
        try
        {
            // The false flag opens the per-file manifest, not the archive one.
            var store = new ManifestStore(targetPath, false, encryption, password);
            var prior = await store.LoadAsync(ct).ConfigureAwait(false);
            var merged = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
            // Prior entries go in first and new entries overwrite them by path,
            // case-insensitively: a prior "A.txt" and a new "a.txt" keep only the new one.
            foreach (var e in prior?.Entries ?? []) merged[e.RelativePath] = e;
            foreach (var e in entries) merged[e.RelativePath] = e;
            // Keeps the prior RunId, or an empty one if none exists, and writes the entries sorted
            // case-insensitively by path.
            await store.SaveAsync(new TargetManifest(
                2, DateTime.UtcNow, prior?.RunId ?? "", encryption.Mode, encryption.FileExtension, encryption.AesKeySize,
                HashAlgorithmKind.Xxhash3_128, merged.Values.OrderBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray()), ct).ConfigureAwait(false);
        }
        catch
        {
            // A checkpoint is best-effort; the manifest is written in full after the run.
        }
    }
}
