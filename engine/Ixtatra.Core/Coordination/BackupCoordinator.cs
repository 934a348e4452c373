using Ixtatra.Core.Configuration;
using Ixtatra.Core.Conflicts;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Planning;
using Ixtatra.Core.Resilience;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;

namespace Ixtatra.Core.Coordination;

/// <summary>Backs up one per-file target: carries out the job's plan for a diff through the target's sink.</summary>
public sealed class BackupCoordinator
{
    /// <summary>
    /// Copies and updates files on the target, restores files into the source, deletes or recycles
    /// target-only files, as <see cref="JobPlanner"/> plans them from the job's policies and the
    /// <paramref name="decisions"/> asked for conflicts. Reports every file as it starts and ends, and
    /// hands the manifest entries written so far to <paramref name="onCheckpoint"/> now and then.
    /// </summary>
    /// <exception cref="BackupCanceledException">On cancel, with what was done until then.</exception>
    public Task<RunReport> RunAsync(
        BackupProfile profile,
        TargetSpec spec,
        TargetTuning tuning,
        DiffResult diff,
        IReadOnlyDictionary<string, ConflictDecision>? decisions,
        IFileSink targetSink,
        ITargetSource targetSource,
        IFileSink sourceSink,
        RetryPolicy retryPolicy,
        IProgress<FileRunEvent>? events,
        IProgress<RunProgress>? progress,
        Func<IReadOnlyCollection<ManifestEntry>, Task>? onCheckpoint,
        CancellationToken ct)
    {
        var ops = new JobPlanner(profile, spec).Plan(diff.Items, decisions);
        var executor = new FileRunExecutor(
            profile.Sources[0], targetSink, targetSource, sourceSink, profile.CompressionFor(spec),
            spec.Encryption.Format.NeedsPassword, retryPolicy, events, progress, onCheckpoint);
        return executor.RunAsync(ops, tuning.Parallelism, ct);
    }
}
