/*
 * Presents the file entries of one ZIP archive as a target listing keyed by entry name, and reads
 * an entry back in full. Every listing and every read opens the archive again with the password. A
 * missing archive lists as empty.
 */
using System.Runtime.CompilerServices;
using ICSharpCode.SharpZipLib.Zip;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;

namespace Ixtatra.Infrastructure.Storage;

/// <summary>A single-archive target (one ZIP file) read as its entries; physical paths are the entry names.</summary>
internal sealed class ArchiveTargetSource(string archivePath, string? password) : ITargetSource
{
    public string MapPhysicalPath(string relativePath) => relativePath;

    public async IAsyncEnumerable<FileEntry> ListAsync([EnumeratorCancellation] CancellationToken ct)
    {
        await Task.Yield();
        if (!File.Exists(archivePath)) yield break;
        using var zip = PerFileStorage.OpenZip(archivePath, password);
        foreach (ZipEntry entry in zip)
        {
            ct.ThrowIfCancellationRequested();
            // Directory entries are skipped, and an entry's stored time is treated as local time.
            if (entry.IsFile)
                yield return new FileEntry(entry.Name, entry.Size, new DateTimeOffset(DateTime.SpecifyKind(entry.DateTime, DateTimeKind.Local)));
        }
    }

    public async Task<Stream> OpenReadAsync(string physicalPath, CancellationToken ct)
    {
        var buffer = new MemoryStream();
        try
        {
            using var zip = PerFileStorage.OpenZip(archivePath, password);
            var entry = zip.GetEntry(physicalPath) ?? throw new FileNotFoundException($"'{physicalPath}' is not in '{archivePath}'.");
            await using var input = zip.GetInputStream(entry);
            await input.CopyToAsync(buffer, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or FileNotFoundException))
        {
            // Any failure other than cancellation or a missing entry becomes an
            // InvalidDataException naming the entry and the archive.
            throw new InvalidDataException($"'{physicalPath}' cannot be read from '{archivePath}' (wrong password or damaged archive): {ex.Message}", ex);
        }
        // The entry is buffered whole in memory and rewound, so the caller reads it from the start
        // after the archive is closed.
        buffer.Position = 0;
        return buffer;
    }
}
