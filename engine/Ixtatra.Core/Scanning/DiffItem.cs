namespace Ixtatra.Core.Scanning;

/// <summary>
/// One path of a diff: its source and target sides (null = missing on that side), how they compare,
/// and whether the job's filter excludes it (excluded items stay in the result, flagged).
/// </summary>
public sealed record DiffItem(string RelativePath, FileEntry? Source, FileEntry? Target, DiffKind Kind, bool Excluded = false);
