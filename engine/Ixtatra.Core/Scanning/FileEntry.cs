namespace Ixtatra.Core.Scanning;

/// <summary>
/// One file as a scan saw it. <paramref name="RelativePath"/> uses '/' separators;
/// a negative <paramref name="Size"/> means the size is unknown.
/// </summary>
public sealed record FileEntry(string RelativePath, long Size, DateTimeOffset LastWriteTimeUtc);
