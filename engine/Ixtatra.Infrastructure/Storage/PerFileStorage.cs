/*
 * Stores a target as a folder that mirrors the source tree, holding either plain copies or one ZIP
 * archive per file with the configured extension appended to the name. ListAsync maps those files
 * back to source-relative paths, and OpenReadAsync returns a file's plain content. WriteAsync and
 * DeleteAsync change the folder, handing replaced or deleted files to the recycle bin when one is
 * given. Each write goes to a temporary file beside the destination and is moved into place only
 * when complete.
 */
using System.IO.Hashing;
using System.Runtime.CompilerServices;
using ICSharpCode.SharpZipLib.Zip;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.History;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;
using Ixtatra.Infrastructure.Manifest;
using Ixtatra.Infrastructure.Scanning;

namespace Ixtatra.Infrastructure.Storage;

/// <summary>
/// A folder of plain copies (no extension), or of one ZIP per file named with <c>extension</c> and holding that one file,
/// Store or Deflate, its entry WinZip-AES encrypted when a password is given. The archive's own time is the file's time.
/// </summary>
internal sealed class PerFileStorage(
    string root, string? extension, string? password, int aesKeySize,
    CompressionSettings? compression, int bufferSize, RecycleBin? recycleBin) : ITargetSource, IFileSink
{
    internal const string TempSuffix = ".ixtmp";
    private readonly int _bufferSize = Math.Max(4096, bufferSize);

    /// <summary>
    /// With the extension ".zaes", "docs/a.txt" maps to docs/a.txt.zaes under the root, written
    /// with the platform's separator. With no extension it maps to the plain path.
    /// </summary>
    public string MapTargetPath(string relativePath) =>
        Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)) + extension;

    public string MapPhysicalPath(string relativePath) => MapTargetPath(relativePath);

    public async IAsyncEnumerable<FileEntry> ListAsync([EnumeratorCancellation] CancellationToken ct)
    {
        await Task.Yield();
        foreach (var file in new FileSystemScanner().Enumerate(root, ct))
        {
            // Metadata files and temporary files left by WriteAsync are never listed.
            if (TargetMetadataPaths.IsMetadata(file.RelativePath)
                || file.RelativePath.EndsWith(TempSuffix, StringComparison.OrdinalIgnoreCase)) continue;
            if (extension is null) { yield return file; continue; }
            if (!file.RelativePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) continue;
            // In archive mode the extension is cut off and the size is replaced by the plain size,
            // so entries compare with the source's. The archive's own write time is kept.
            yield return file with
            {
                RelativePath = file.RelativePath[..^extension.Length],
                Size = PlainSize(Path.Combine(root, file.RelativePath)),
            };
        }
    }

    public async Task<Stream> OpenReadAsync(string physicalPath, CancellationToken ct)
    {
        if (extension is null)
            return new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read, _bufferSize, FileOptions.Asynchronous);

        // Unpacked into a temp file first, so a wrong password or a damaged archive fails here, never mid-copy.
        string temp = Path.GetTempFileName();
        try
        {
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, _bufferSize, FileOptions.Asynchronous))
            {
                using var zip = OpenZip(physicalPath, password);
                var entry = SingleEntry(zip, physicalPath);
                await using var input = zip.GetInputStream(entry);
                await input.CopyToAsync(output, _bufferSize, ct).ConfigureAwait(false);
            }
            // The temp file is deleted when the returned stream is closed.
            return new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.None, _bufferSize, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        }
        catch (Exception ex)
        {
            File.Delete(temp);
            // Cancellation and InvalidDataException, such as an archive that holds no file, pass
            // through unchanged. Other errors are wrapped, with a message that depends on whether
            // a password is set.
            if (ex is OperationCanceledException or InvalidDataException) throw;
            throw new InvalidDataException(password is null
                ? $"'{physicalPath}' cannot be read as a ZIP archive: {ex.Message}"
                : $"'{physicalPath}' cannot be decrypted (wrong password or damaged archive): {ex.Message}", ex);
        }
    }

    public async Task<FileWriteResult> WriteAsync(Stream content, string relativePath, DateTimeOffset lastWriteTimeUtc,
        IProgress<long>? bytesProgress, CancellationToken ct)
    {
        string dest = MapTargetPath(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // A name such as "a.txt.zaes.1a2b3c4d.ixtmp" is unique per write and ends in TempSuffix,
        // so ListAsync skips it.
        string temp = dest + "." + Guid.NewGuid().ToString("N")[..8] + TempSuffix;
        try
        {
            var hash = new XxHash128();
            long bytes;
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, _bufferSize, FileOptions.Asynchronous))
            {
                if (extension is null)
                {
                    bytes = await ContentHasher.CopyAsync(content, output, hash, _bufferSize, bytesProgress, ct).ConfigureAwait(false);
                }
                else
                {
                    // The ZIP stream must not close the file stream. The enclosing using disposes
                    // that stream after Finish has written the central directory.
                    using var zip = new ZipOutputStream(output) { IsStreamOwner = false };
                    bool store = compression is null || compression.Algorithm == CompressionAlgorithm.Store;
                    if (!store) zip.SetLevel(compression!.EffectiveLevel);
                    if (password is not null) zip.Password = password;
                    // The entry holds only the file name, without its folders. Its key size is 128
                    // when 128 is configured and 256 for any other value, such as 192.
                    zip.PutNextEntry(new ZipEntry(ZipEntry.CleanName(Path.GetFileName(relativePath)))
                    {
                        DateTime = lastWriteTimeUtc.LocalDateTime,
                        CompressionMethod = store ? CompressionMethod.Stored : CompressionMethod.Deflated,
                        AESKeySize = password is null ? 0 : aesKeySize is 128 ? 128 : 256,
                    });
                    bytes = await ContentHasher.CopyAsync(content, zip, hash, _bufferSize, bytesProgress, ct).ConfigureAwait(false);
                    zip.CloseEntry();
                    zip.Finish();
                }
            }
            string contentHash = ContentHasher.ToHex(hash);

            bool recycled = false;
            // The old file is recycled only when it exists, its write time differs from the new
            // one, and the recycle bin does not report the same content hash for this path.
            if (recycleBin is not null && File.Exists(dest)
                && File.GetLastWriteTimeUtc(dest) != lastWriteTimeUtc.UtcDateTime
                && !recycleBin.IsUnchanged(relativePath, contentHash))
            {
                await recycleBin.RecycleAsync(dest, ct).ConfigureAwait(false);
                recycled = true;
            }
            File.Move(temp, dest, overwrite: true);
            // The write time is set after the move, so the archive itself carries the source
            // file's time, which ListAsync reports.
            File.SetLastWriteTimeUtc(dest, lastWriteTimeUtc.UtcDateTime);
            return new FileWriteResult(contentHash, bytes, recycled);
        }
        finally
        {
            // After a successful move the temp file is gone, and deleting a missing file does
            // nothing. Otherwise this removes the partial write.
            File.Delete(temp);
        }
    }

    public async Task<bool> DeleteAsync(string relativePath, CancellationToken ct)
    {
        string path = MapTargetPath(relativePath);
        if (!File.Exists(path)) return false;
        if (recycleBin is not null)
        {
            await recycleBin.RecycleAsync(path, ct).ConfigureAwait(false);
            // Returns true only when the file went to the recycle bin. A missing file or a plain
            // deletion gives false.
            return true;
        }
        File.Delete(path);
        return false;
    }

    /// <summary>The plain size from the archive's directory (readable without the password); -1 when unreadable.</summary>
    private static long PlainSize(string archivePath)
    {
        try
        {
            using var zip = OpenZip(archivePath, null);
            // The size comes from the archive's central directory, which can be read without the
            // password. Any failure gives -1.
            return SingleEntry(zip, archivePath).Size;
        }
        catch (Exception) { return -1; }
    }

    internal static ZipFile OpenZip(string path, string? password)
    {
        var zip = new ZipFile(File.OpenRead(path));
        if (password is not null) zip.Password = password;
        return zip;
    }

    /// <summary>
    /// Directory entries are skipped and the first file entry is used. An archive with no file
    /// entry throws InvalidDataException.
    /// </summary>
    internal static ZipEntry SingleEntry(ZipFile zip, string path) =>
        zip.Cast<ZipEntry>().FirstOrDefault(e => e.IsFile)
        ?? throw new InvalidDataException($"'{path}' holds no file.");
}
