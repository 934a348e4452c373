namespace Ixtatra.Core.Coordination;

/// <summary>A file's state within a run.</summary>
public enum FileRunState
{
    /// <summary>Between runs, or not yet reached in this run.</summary>
    Idle,
    InProgress,
    Completed,
    Failed,
    Skipped,
}

/// <summary>Reported once when a file's work starts and once when it ends.</summary>
public sealed record FileRunEvent(string RelativePath, FileRunState State, string? Error = null);
