namespace Ixtatra.Core.Scanning;

/// <summary>A snapshot of a running diff: files listed on each side and the path being looked at.</summary>
public sealed record DiffProgress(int SourceScanned, int TargetScanned, string? CurrentPath);
