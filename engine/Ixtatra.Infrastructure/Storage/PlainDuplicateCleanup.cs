/*
 * Finds plain files that stand beside an archive with the same name plus the archive extension,
 * and deletes a given list of them. ScanAsync lists the folder once, builds a set of archive
 * paths, and confirms each pair by opening the archive. DeleteAsync then removes the files it is
 * given and adds up their sizes as recorded at scan time.
 */
using Ixtatra.Core.History;
using Ixtatra.Infrastructure.Scanning;

namespace Ixtatra.Infrastructure.Storage;

/// <summary>Finds plain files standing beside their own per-file archive (<c>name</c> beside <c>name + extension</c>
/// holding a file of that name) and deletes them.</summary>
public sealed class PlainDuplicateCleanup(FileSystemScanner scanner)
{
    public Task<IReadOnlyList<PlainDuplicate>> ScanAsync(string targetPath, string archiveExtension, CancellationToken ct) => Task.Run(() =>
    {
        string ext = archiveExtension.StartsWith('.') ? archiveExtension : "." + archiveExtension;
        var files = scanner.Enumerate(targetPath, ct)
            .Where(f => !TargetMetadataPaths.IsMetadata(f.RelativePath))
            .ToList();
        var archives = files.Where(f => f.RelativePath.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            .Select(f => f.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var found = new List<PlainDuplicate>();
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            // "docs/a.txt" qualifies when "docs/a.txt.zaes" exists. A file that is itself an
            // archive path is skipped.
            if (!archives.Contains(f.RelativePath + ext) || archives.Contains(f.RelativePath)) continue;
            string path = Path.Combine(targetPath, f.RelativePath);
            // The archive's first file entry must carry the plain file's name, compared without
            // regard to case. An archive that cannot be opened never confirms a pair.
            if (HoldsFile(path + ext, Path.GetFileName(path)))
                found.Add(new PlainDuplicate(f.RelativePath, path, f.Size));
        }
        return (IReadOnlyList<PlainDuplicate>)found;
    }, ct);

    public Task<PlainCleanupResult> DeleteAsync(IReadOnlyList<PlainDuplicate> candidates, CancellationToken ct) => Task.Run(() =>
    {
        int deleted = 0;
        long freed = 0;
        var failures = new List<string>();
        foreach (var c in candidates)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Only IO and access errors are recorded as failures. The freed total counts only
                // the files actually deleted.
                File.Delete(c.FullPath);
                deleted++;
                freed += c.Size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(c.RelativePath + ": " + ex.Message);
            }
        }
        return new PlainCleanupResult(deleted, freed, failures);
    }, ct);

    private static bool HoldsFile(string archivePath, string name)
    {
        try
        {
            using var zip = PerFileStorage.OpenZip(archivePath, null);
            return string.Equals(PerFileStorage.SingleEntry(zip, archivePath).Name, name, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }
}

public sealed record PlainDuplicate(string RelativePath, string FullPath, long Size);

public sealed record PlainCleanupResult(int Deleted, long FreedBytes, IReadOnlyList<string> Failures);
