namespace Ixtatra.Core.Coordination;

/// <summary>
/// A snapshot of a running backup or restore: operation and byte counts, the file being worked on
/// and the failures so far. Each report is a new instance.
/// </summary>
public sealed class RunProgress
{
    public int TotalOperations { get; init; }
    public int CompletedOperations { get; init; }
    public long TotalBytes { get; init; }
    public long BytesProcessed { get; init; }
    public string? CurrentRelativePath { get; init; }
    public IReadOnlyList<RunFailure> Failures { get; init; } = [];

    /// <summary>Completed share of the operations as a fraction 0..1.</summary>
    public double OperationsFraction =>
        TotalOperations <= 0 ? 0 : Math.Clamp((double)CompletedOperations / TotalOperations, 0, 1);

    /// <summary>Combines the latest progress of targets running in parallel into one overall value.</summary>
    public static RunProgress Sum(IEnumerable<RunProgress> parts)
    {
        int total = 0, completed = 0;
        long totalBytes = 0, bytes = 0;
        string? current = null;
        var failures = new List<RunFailure>();
        foreach (var p in parts)
        {
            total += p.TotalOperations;
            completed += p.CompletedOperations;
            totalBytes += p.TotalBytes;
            bytes += p.BytesProcessed;
            current = p.CurrentRelativePath ?? current;
            failures.AddRange(p.Failures);
        }

        return new RunProgress
        {
            TotalOperations = total,
            CompletedOperations = completed,
            TotalBytes = totalBytes,
            BytesProcessed = bytes,
            CurrentRelativePath = current,
            Failures = failures,
        };
    }
}
