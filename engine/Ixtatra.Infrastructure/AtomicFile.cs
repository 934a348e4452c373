namespace Ixtatra.Infrastructure;

/// <summary>Whole-file writes that never leave a half-written file in place.</summary>
internal static class AtomicFile
{
    /// <summary>Writes beside the file first (<c>.tmp</c>), then replaces it, so a failed write leaves the old file intact.</summary>
    public static async Task WriteAllBytesAsync(string path, byte[] data, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, data, ct).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }
}
