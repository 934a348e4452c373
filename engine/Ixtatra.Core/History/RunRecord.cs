namespace Ixtatra.Core.History;

public enum RunStatus { Success, PartialFailure, Failed, Cancelled }

public enum RunMode { Backup, Restore }

/// <summary>File counts, bytes and throughput (MB/s) of one run.</summary>
public sealed record RunStats(
    int Considered, int Copied, int SkippedFiles, int FailedFiles, int Restored,
    long TotalBytes, long ProcessedBytes, double ThroughputMBps)
{
    /// <summary>Files written by the run (copied to the target or restored to the source).</summary>
    public int ProcessedFiles => Copied + Restored;
}

/// <summary>One line of a target's run history.</summary>
public sealed record RunRecord(
    string RunId, DateTime StartedUtc, DateTime FinishedUtc, long DurationMs, RunStatus Status, RunMode Mode,
    RunStats Stats, IReadOnlyList<string> Failures, string HostName, string AppVersion)
{
    /// <summary>A sortable id from the start time plus a short random suffix.</summary>
    public static string NewId(DateTime startedUtc) =>
        startedUtc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture)
        + "-" + Guid.NewGuid().ToString("N")[..8];
}
