using Ixtatra.Core.Comparing;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Operations;
using Ixtatra.Core.Resilience;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;
using Ixtatra.Infrastructure.Scanning;

namespace Ixtatra.Infrastructure.Storage;

/// <summary>Restores a per-file target into a folder: everything, or only what is missing or differs there.</summary>
public sealed class RestoreCoordinator(FileSystemScanner scanner)
{
    /// <summary>
    /// Compares <paramref name="restoreRoot"/> with the target and restores what is missing there; a file
    /// that differs is restored only when the conflict policy lets the target's copy win
    /// (<see cref="ConflictPolicy.PreferTarget"/>, or <see cref="ConflictPolicy.PreferNewer"/> with a newer target).
    /// </summary>
    public async Task<RunReport> RunIncrementalAsync(
        string restoreRoot, string targetPath, ITargetSource targetSource, IFileSink restoreSink,
        ComparisonRule comparison, ConflictPolicy conflict, int parallelism, IProgress<RunProgress>? progress,
        CancellationToken ct, RetryPolicy retryPolicy, IProgress<DiffProgress>? diffProgress = null)
    {
        var diff = await new DiffOrchestrator(scanner, new FileComparer())
            .ComputeAsync(restoreRoot, targetPath, targetSource, comparison, ct, diffProgress).ConfigureAwait(false);
        var ops = diff.Items
            .Where(item => item.Target is not null)
            .Select(item => new FileOperation(Restores(item.Kind, conflict) ? FileOperationKind.RestoreToSource : FileOperationKind.Skip, item))
            .ToList();
        return await RunAsync(ops, targetSource, restoreSink, parallelism, progress, retryPolicy, ct).ConfigureAwait(false);
    }

    /// <summary>Restores every file the target holds into the restore sink's folder.</summary>
    public async Task<RunReport> RunAsync(
        string targetPath, ITargetSource targetSource, IFileSink restoreSink, int parallelism,
        IProgress<RunProgress>? progress, CancellationToken ct, RetryPolicy retryPolicy)
    {
        var ops = new List<FileOperation>();
        await foreach (var entry in targetSource.ListAsync(ct).WithCancellation(ct).ConfigureAwait(false))
            ops.Add(new FileOperation(FileOperationKind.RestoreToSource,
                new DiffItem(entry.RelativePath, null, entry, DiffKind.TargetMissingFromSource)));
        return await RunAsync(ops, targetSource, restoreSink, parallelism, progress, retryPolicy, ct).ConfigureAwait(false);
    }

    internal static Task<RunReport> RunAsync(
        IReadOnlyList<FileOperation> ops, ITargetSource targetSource, IFileSink restoreSink, int parallelism,
        IProgress<RunProgress>? progress, RetryPolicy retryPolicy, CancellationToken ct) =>
        new FileRunExecutor(null, null, targetSource, restoreSink, null, false, retryPolicy, null, progress, null)
            .RunAsync(ops, parallelism, ct);

    private static bool Restores(DiffKind kind, ConflictPolicy conflict) => kind switch
    {
        DiffKind.TargetMissingFromSource => true,
        DiffKind.SourceNewer or DiffKind.TargetNewer or DiffKind.Conflict =>
            conflict == ConflictPolicy.PreferTarget || (conflict == ConflictPolicy.PreferNewer && kind == DiffKind.TargetNewer),
        _ => false,
    };
}
