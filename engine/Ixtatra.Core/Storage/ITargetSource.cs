using Ixtatra.Core.Scanning;

namespace Ixtatra.Core.Storage;

/// <summary>A target read as the source-relative files it holds, whatever its storage mode.</summary>
public interface ITargetSource
{
    /// <summary>Every stored file as a source-relative entry (plain name, plain size where known, its time).
    /// Metadata (<c>.ixtatra</c>) and the recycle bin are left out.</summary>
    IAsyncEnumerable<FileEntry> ListAsync(CancellationToken ct);

    /// <summary>Where a relative path is stored (the per-file archive, or the entry name inside a single archive).</summary>
    string MapPhysicalPath(string relativePath);

    /// <summary>Opens the plain (decrypted, decompressed) content. A wrong password throws <see cref="InvalidDataException"/>.</summary>
    Task<Stream> OpenReadAsync(string physicalPath, CancellationToken ct);
}
