using Ixtatra.Core.Scanning;

namespace Ixtatra.Infrastructure.Scanning;

/// <summary>Lists the files under a folder with '/'-separated relative paths.</summary>
public sealed class FileSystemScanner
{
    private static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
    };

    /// <summary>Every file under <paramref name="root"/>; nothing when the folder does not exist.</summary>
    public IEnumerable<FileEntry> Enumerate(string root, CancellationToken ct = default)
    {
        var dir = new DirectoryInfo(root);
        if (!dir.Exists) yield break;
        foreach (var file in dir.EnumerateFiles("*", Options))
        {
            ct.ThrowIfCancellationRequested();
            yield return new FileEntry(
                ToRelative(dir.FullName, file.FullName),
                file.Length,
                new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero));
        }
    }

    /// <summary>The '/'-separated path of <paramref name="fullPath"/> below <paramref name="root"/>.</summary>
    private static string ToRelative(string root, string fullPath) =>
        Path.GetRelativePath(root, fullPath).Replace(Path.DirectorySeparatorChar, '/');
}
