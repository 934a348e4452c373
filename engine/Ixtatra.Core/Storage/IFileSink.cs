namespace Ixtatra.Core.Storage;

/// <summary>Writes, replaces and removes files under a root, addressed by source-relative paths ('/'-separated).</summary>
public interface IFileSink
{
    /// <summary>Physical path of a relative path on this sink, including a per-file archive extension.</summary>
    string MapTargetPath(string relativePath);

    /// <summary>
    /// Writes <paramref name="content"/> (plain bytes) as <paramref name="relativePath"/> and sets its time. A file it
    /// replaces goes to the recycle bin unless its content is unchanged. <paramref name="bytesProgress"/> gets the bytes
    /// read so far.
    /// </summary>
    Task<FileWriteResult> WriteAsync(Stream content, string relativePath, DateTimeOffset lastWriteTimeUtc,
        IProgress<long>? bytesProgress, CancellationToken ct);

    /// <summary>Removes a file; with a recycle bin it is moved there. True when it was recycled.</summary>
    Task<bool> DeleteAsync(string relativePath, CancellationToken ct);
}

/// <summary>Outcome of one write: xxh3-128 hash and length of the plain content, and whether a replaced file was recycled.</summary>
public sealed record FileWriteResult(string ContentHash, long Bytes, bool Recycled);
