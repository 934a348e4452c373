/*
 * Shared base for the storage tests. Each instance gets its own temp folder, a storage factory and
 * fixed UTC timestamps, along with helpers that write source files, build encryption settings,
 * push text through a sink, and read or list a target source. Dispose removes the folder.
 */
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;
using Ixtatra.Infrastructure.Storage;

namespace Ixtatra.Tests.Storage;

public abstract class StorageTestBase : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "ixtatra-storage-" + Guid.NewGuid().ToString("N"));
    protected readonly StorageProviderFactory Factory = new();
    protected static CancellationToken Ct => TestContext.Current.CancellationToken;
    /// <summary>
    /// Two distinct fixed times let a test tell which write a stored timestamp came from.
    /// </summary>
    protected static readonly DateTimeOffset Time1 = new(2024, 3, 1, 10, 20, 30, TimeSpan.Zero);
    protected static readonly DateTimeOffset Time2 = new(2024, 4, 2, 11, 0, 0, TimeSpan.Zero);
    protected static readonly DateTime T0 = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    protected string Target => Path.Combine(Dir, "target");

    public void Dispose()
    {
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }

    /// <summary>
    /// The last-write time is set after writing, because writing the content would overwrite it;
    /// the parent folders are created first.
    /// </summary>
    protected static void Write(string root, string relativePath, string content, DateTime lastWriteUtc)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, lastWriteUtc);
    }

    /// <summary>
    /// The extension defaults to ".zip", so most tests get ".zip" target names.
    /// </summary>
    protected static EncryptionSettings Enc(EncryptionMode mode, string ext = ".zip") => new(mode, ext, 256);

    /// <summary>
    /// The text is encoded as UTF-8 into a MemoryStream, so written byte counts equal string length
    /// for ASCII input.
    /// </summary>
    protected static Task<FileWriteResult> WriteAsync(IFileSink sink, string relativePath, string text, DateTimeOffset time) =>
        sink.WriteAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)), relativePath, time, null, Ct);

    protected static async Task<string> ReadTextAsync(ITargetSource source, string relativePath)
    {
        // MapPhysicalPath turns the relative path into the source's storage path before opening;
        // the stream is disposed after the read.
        await using var s = await source.OpenReadAsync(source.MapPhysicalPath(relativePath), Ct);
        return await new StreamReader(s).ReadToEndAsync(Ct);
    }

    protected static async Task<List<FileEntry>> ListAsync(ITargetSource source)
    {
        var list = new List<FileEntry>();
        await foreach (var e in source.ListAsync(Ct)) list.Add(e);
        // The ordinal sort lets tests index entries by position whatever order the source yields
        // them in.
        return list.OrderBy(e => e.RelativePath, StringComparer.Ordinal).ToList();
    }
}
