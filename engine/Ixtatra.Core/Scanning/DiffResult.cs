namespace Ixtatra.Core.Scanning;

/// <summary>The outcome of comparing a source with one target, ordered by relative path.</summary>
public sealed record DiffResult(IReadOnlyList<DiffItem> Items);
