namespace Ixtatra.Core.Scanning;

/// <summary>How one path compares between source and target.</summary>
public enum DiffKind
{
    /// <summary>Only on the source.</summary>
    SourceOnly,
    /// <summary>Only on the target.</summary>
    TargetMissingFromSource,
    /// <summary>On both sides and equal under the comparison rule.</summary>
    Identical,
    /// <summary>On both sides, different, and the source was written later.</summary>
    SourceNewer,
    /// <summary>On both sides, different, and the target was written later.</summary>
    TargetNewer,
    /// <summary>On both sides and different, with write times equal within the tolerance.</summary>
    Conflict,
}
