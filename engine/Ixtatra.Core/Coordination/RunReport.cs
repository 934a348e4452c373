using Ixtatra.Core.Manifest;
using Ixtatra.Core.Operations;

namespace Ixtatra.Core.Coordination;

/// <summary>A file the run gave up on, with the operation that failed and why.</summary>
public sealed record RunFailure(string RelativePath, string Message, FileOperationKind Kind);

/// <summary>The outcome of one backup, restore or extract run (also the partial outcome of a canceled one).</summary>
public sealed class RunReport
{
    public int Copied { get; init; }
    public int Skipped { get; init; }
    public int Restored { get; init; }
    public int Recycled { get; init; }
    public int Deleted { get; init; }
    public IReadOnlyList<RunFailure> Failures { get; init; } = [];

    /// <summary>Operations the run considered.</summary>
    public int Total { get; init; }
    public long TotalBytes { get; init; }
    public long ProcessedBytes { get; init; }
    public DateTime StartedUtc { get; init; }
    public DateTime FinishedUtc { get; init; }

    /// <summary>Manifest entries of the files this run wrote to the target (adds and updates).</summary>
    public IReadOnlyList<ManifestEntry> WrittenEntries { get; init; } = [];
}
