/*
 * Runs planned file operations in two parallel phases, transfers then removals, and keeps one
 * shared set of counters for the whole run. Skipped operations are counted up front, and every
 * other operation goes through ExecuteAsync, which wraps the transfer or delete in the retry
 * policy. Counters, byte totals, failures and written manifest entries are changed only under
 * _lock. Progress snapshots and the final report are built from that shared state. Written entries
 * are collected as files complete and now and then handed to the checkpoint callback.
 */
using System.Runtime.CompilerServices;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Operations;
using Ixtatra.Core.Resilience;
using Ixtatra.Core.Storage;

[assembly: InternalsVisibleTo("Ixtatra.Infrastructure")]

namespace Ixtatra.Core.Coordination;

/// <summary>
/// Carries out planned operations in parallel: transfers first (to the target, or from the target into
/// <c>sourceSink</c>), then removals. Counts, progress, one event as each file starts and ends, and
/// checkpoints of the manifest entries written so far. A file that fails is recorded; the run goes on.
/// </summary>
internal sealed class FileRunExecutor(
    string? sourceRoot,
    IFileSink? targetSink,
    ITargetSource? targetSource,
    IFileSink? sourceSink,
    CompressionSettings? compression,
    bool encrypts,
    RetryPolicy retryPolicy,
    IProgress<FileRunEvent>? events,
    IProgress<RunProgress>? progress,
    Func<IReadOnlyCollection<ManifestEntry>, Task>? onCheckpoint)
{
    /// <summary>
    /// A checkpoint is due after 50 new entries or 20 seconds since the last one, whichever comes
    /// first; this is only checked when an entry is added.
    /// </summary>
    private const int CheckpointEvery = 50;
    private static readonly TimeSpan CheckpointInterval = TimeSpan.FromSeconds(20);

    private readonly object _lock = new();
    private readonly List<ManifestEntry> _written = [];
    private readonly SemaphoreSlim _checkpointGate = new(1, 1);
    /// <summary>
    /// Each failure replaces the list with a new array, so a RunProgress or report that already
    /// holds the old list never sees later additions.
    /// </summary>
    private IReadOnlyList<RunFailure> _failures = [];
    /// <summary>
    /// _total counts every planned operation, _totalOps only transfers and removals, so skipped
    /// files add to the former alone.
    /// </summary>
    private int _copied, _skipped, _restored, _recycled, _deleted, _completed, _totalOps, _total, _sinceCheckpoint;
    private long _totalBytes, _bytes;
    private DateTime _started, _lastCheckpoint;

    public async Task<RunReport> RunAsync(IReadOnlyList<FileOperation> ops, int parallelism, CancellationToken ct)
    {
        _started = _lastCheckpoint = DateTime.UtcNow;
        _total = ops.Count;
        var transfers = ops.Where(o => o.Kind is FileOperationKind.Copy or FileOperationKind.Update or FileOperationKind.RestoreToSource).ToList();
        var removals = ops.Where(o => o.Kind is FileOperationKind.Delete or FileOperationKind.RecycleBin).ToList();
        _totalOps = transfers.Count + removals.Count;
        // A restore is sized by its target copy, everything else by its source; missing entries
        // and unknown negative sizes add 0.
        _totalBytes = transfers.Sum(o => Math.Max(0, (o.Kind == FileOperationKind.RestoreToSource ? o.Item.Target?.Size : o.Item.Source?.Size) ?? 0));

        // Skip and unresolved AskUser operations never run, so each is counted and reported as
        // skipped here.
        foreach (var op in ops.Where(o => o.Kind is FileOperationKind.Skip or FileOperationKind.AskUser))
        {
            _skipped++;
            events?.Report(new FileRunEvent(op.Item.RelativePath, FileRunState.Skipped));
        }
        // An initial report gives listeners the totals before any file starts.
        Report(null);

        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelism), CancellationToken = ct };
        try
        {
            await Parallel.ForEachAsync(transfers, options, (op, c) => new ValueTask(ExecuteAsync(op, c))).ConfigureAwait(false);
            // Removals start only after every transfer has finished or failed.
            await Parallel.ForEachAsync(removals, options, (op, c) => new ValueTask(ExecuteAsync(op, c))).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw new BackupCanceledException(BuildReport(), ct);
        }

        var report = BuildReport();
        Report(null);
        return report;
    }

    private async Task ExecuteAsync(FileOperation op, CancellationToken ct)
    {
        string path = op.Item.RelativePath;
        events?.Report(new FileRunEvent(path, FileRunState.InProgress));
        Report(path);
        long fileBytes = 0;
        // The sink reports cumulative bytes for this file, and the callback adds only the
        // difference, so reports of 100 then 250 add 100 and then 150; a retry that starts again
        // from a lower value pulls the total back by the difference.
        var bytesProgress = new BytesProgress(done =>
        {
            lock (_lock) { _bytes += done - fileBytes; fileBytes = done; }
            Report(path);
        });
        try
        {
            ManifestEntry? entry = null;
            switch (op.Kind)
            {
                case FileOperationKind.Copy or FileOperationKind.Update:
                    entry = await retryPolicy.ExecuteAsync(c => CopyToTargetAsync(path, bytesProgress, c), ct).ConfigureAwait(false);
                    Count(ref _copied);
                    break;
                case FileOperationKind.RestoreToSource:
                    entry = await retryPolicy.ExecuteAsync(c => RestoreFromTargetAsync(op, bytesProgress, c), ct).ConfigureAwait(false);
                    Count(ref _restored);
                    break;
                default:
                    // This branch handles Delete and RecycleBin; the sink's result says whether
                    // the file went to the bin.
                    bool recycled = await retryPolicy.ExecuteAsync(c => targetSink!.DeleteAsync(path, c), ct).ConfigureAwait(false);
                    if (recycled) Count(ref _recycled);
                    else Count(ref _deleted);
                    break;
            }

            lock (_lock) _completed++;
            events?.Report(new FileRunEvent(path, FileRunState.Completed));
            Report(path);
            // The entry is recorded only after the completion event, and only for transfers, since
            // a delete yields none.
            if (entry is not null) await AddWrittenAsync(entry).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            events?.Report(new FileRunEvent(path, FileRunState.Skipped));
            throw;
        }
        catch (Exception ex)
        {
            // With an encrypting target, a failed copy or update is reported as an encryption
            // failure.
            var kind = encrypts && op.Kind is FileOperationKind.Copy or FileOperationKind.Update
                ? FileOperationKind.Encrypt
                : op.Kind;
            lock (_lock)
            {
                // A failed file still counts as completed so the fraction can reach 1, and its
                // partial bytes are taken back out of the byte total.
                _completed++;
                _bytes -= fileBytes;
                _failures = [.. _failures, new RunFailure(path, ex.Message, kind)];
            }
            events?.Report(new FileRunEvent(path, FileRunState.Failed, ex.Message));
            Report(path);
        }
    }

    private async Task<ManifestEntry> CopyToTargetAsync(string path, IProgress<long> bytesProgress, CancellationToken ct)
    {
        string full = Path.Combine(sourceRoot!, path.Replace('/', Path.DirectorySeparatorChar));
        await using var input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
        var lastWrite = new DateTimeOffset(File.GetLastWriteTimeUtc(full), TimeSpan.Zero);
        var result = await targetSink!.WriteAsync(input, path, lastWrite, bytesProgress, ct).ConfigureAwait(false);
        // An overwrite that moved the old copy into the bin counts as recycled as well as copied.
        if (result.Recycled) Count(ref _recycled);
        return Entry(path, result, lastWrite);
    }

    private async Task<ManifestEntry> RestoreFromTargetAsync(FileOperation op, IProgress<long> bytesProgress, CancellationToken ct)
    {
        string path = op.Item.RelativePath;
        // Without a known target time the restored file is stamped with the current time.
        var lastWrite = op.Item.Target?.LastWriteTimeUtc ?? DateTimeOffset.UtcNow;
        await using var input = await targetSource!.OpenReadAsync(targetSource.MapPhysicalPath(path), ct).ConfigureAwait(false);
        var result = await sourceSink!.WriteAsync(input, path, lastWrite, bytesProgress, ct).ConfigureAwait(false);
        return Entry(path, result, lastWrite);
    }

    /// <summary>
    /// Algorithm and level come from the executor's settings for every entry; without settings an
    /// entry records Store at level 0.
    /// </summary>
    private ManifestEntry Entry(string path, FileWriteResult result, DateTimeOffset lastWrite) => new(
        path, result.Bytes, lastWrite.UtcDateTime,
        ContentHash: result.ContentHash,
        Algorithm: compression?.Algorithm ?? CompressionAlgorithm.Store,
        Level: compression?.EffectiveLevel ?? 0);

    private async Task AddWrittenAsync(ManifestEntry entry)
    {
        // The snapshot is taken under the lock, but the callback runs outside it, so other files
        // can keep recording entries meanwhile.
        ManifestEntry[]? snapshot = null;
        lock (_lock)
        {
            _written.Add(entry);
            // The counter advances only when a callback exists.
            if (onCheckpoint is not null
                && (++_sinceCheckpoint >= CheckpointEvery || DateTime.UtcNow - _lastCheckpoint >= CheckpointInterval))
            {
                _sinceCheckpoint = 0;
                _lastCheckpoint = DateTime.UtcNow;
                snapshot = [.. _written];
            }
        }
        if (snapshot is null) return;

        // The gate lets one checkpoint callback run at a time.
        await _checkpointGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await onCheckpoint!(snapshot).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A checkpoint is a safety net; the run's own report still carries every entry.
        }
        finally
        {
            _checkpointGate.Release();
        }
    }

    private void Count(ref int counter)
    {
        lock (_lock) counter++;
    }

    private void Report(string? current)
    {
        if (progress is null) return;
        RunProgress snapshot;
        // Reading all fields under one lock keeps the counts in a snapshot consistent with each
        // other; the report itself is sent outside the lock.
        lock (_lock)
        {
            snapshot = new RunProgress
            {
                TotalOperations = _totalOps,
                CompletedOperations = _completed,
                TotalBytes = _totalBytes,
                BytesProcessed = _bytes,
                CurrentRelativePath = current,
                Failures = _failures,
            };
        }
        progress.Report(snapshot);
    }

    private RunReport BuildReport()
    {
        lock (_lock)
        {
            return new RunReport
            {
                Copied = _copied,
                Skipped = _skipped,
                Restored = _restored,
                Recycled = _recycled,
                Deleted = _deleted,
                Failures = _failures,
                Total = _total,
                TotalBytes = _totalBytes,
                ProcessedBytes = _bytes,
                StartedUtc = _started,
                FinishedUtc = DateTime.UtcNow,
                WrittenEntries = [.. _written],
            };
        }
    }

    /// <summary>
    /// Passes each byte count from the sink straight to the per-file callback in ExecuteAsync.
    /// </summary>
    private sealed class BytesProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
