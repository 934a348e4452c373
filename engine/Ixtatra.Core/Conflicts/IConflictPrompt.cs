using Ixtatra.Core.Scanning;

namespace Ixtatra.Core.Conflicts;

/// <summary>How one conflicting file is resolved.</summary>
public enum ConflictDecision
{
    UseSource,
    UseTarget,
    Skip,
    /// <summary>Stops the whole run.</summary>
    Cancel,
}

/// <summary>Asks the user how to resolve a conflicting file.</summary>
public interface IConflictPrompt
{
    Task<ConflictDecision> AskAsync(DiffItem item, CancellationToken ct);
}
