using Ixtatra.Core.Comparing;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Filtering;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;

namespace Ixtatra.Infrastructure.Scanning;

/// <summary>Compares a source folder with one per-file target.</summary>
public sealed class DiffOrchestrator(FileSystemScanner scanner, FileComparer comparer)
{
    private const int ProgressEvery = 100;

    /// <summary>
    /// Lists the source and the target (through <paramref name="targetSource"/>, or from
    /// <paramref name="manifestHint"/> when one is given, without opening the target's files) and
    /// classifies every path under <paramref name="comparison"/>. Items the filter excludes stay in
    /// the result, flagged. The target source leaves out the target's metadata folder and recycle
    /// bin.
    /// </summary>
    public async Task<DiffResult> ComputeAsync(
        string sourceRoot, string targetRoot, ITargetSource targetSource, ComparisonRule comparison,
        CancellationToken ct, IProgress<DiffProgress>? progress = null,
        IReadOnlyList<ManifestEntry>? manifestHint = null, PathFilter? filter = null)
    {
        var sources = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in scanner.Enumerate(sourceRoot, ct))
        {
            sources[e.RelativePath] = e;
            if (sources.Count % ProgressEvery == 0) progress?.Report(new(sources.Count, 0, e.RelativePath));
        }

        var targets = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        void AddTarget(FileEntry e)
        {
            targets[e.RelativePath] = e;
            if (targets.Count % ProgressEvery == 0) progress?.Report(new(sources.Count, targets.Count, e.RelativePath));
        }

        if (manifestHint is { Count: > 0 })
        {
            foreach (var m in manifestHint)
                AddTarget(m.ToFileEntry());
        }
        else
        {
            await foreach (var e in targetSource.ListAsync(ct).WithCancellation(ct).ConfigureAwait(false))
                AddTarget(e);
        }
        progress?.Report(new(sources.Count, targets.Count, null));

        var items = new List<DiffItem>(sources.Count + targets.Count);
        foreach (var (path, source) in sources)
        {
            ct.ThrowIfCancellationRequested();
            var kind = targets.TryGetValue(path, out var target)
                ? comparer.Compare(source, target, comparison)
                : DiffKind.SourceOnly;
            items.Add(new DiffItem(path, source, target, kind, filter?.IsExcluded(path) == true));
        }
        foreach (var (path, target) in targets)
            if (!sources.ContainsKey(path))
                items.Add(new DiffItem(path, null, target, DiffKind.TargetMissingFromSource, filter?.IsExcluded(path) == true));

        items.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.RelativePath, b.RelativePath));
        return new DiffResult(items);
    }
}
