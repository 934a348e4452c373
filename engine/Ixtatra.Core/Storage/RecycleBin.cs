using System.Globalization;
using Ixtatra.Core.History;

namespace Ixtatra.Core.Storage;

/// <summary>
/// A target's recycle bin: replaced or removed files move into one folder per run (named by its UTC start time) under
/// <see cref="RecycleRoot"/>, keeping their path below the target. <paramref name="hashLookup"/> gives the stored
/// content hash of a relative path (from the manifest), so a replacement with the same content is not recycled.
/// </summary>
public sealed class RecycleBin(string targetPath, Func<string, string?>? hashLookup = null)
{
    private const string RunFolderFormat = "yyyy-MM-dd_HH-mm-ss";
    private readonly string _runFolderName = DateTime.UtcNow.ToString(RunFolderFormat, CultureInfo.InvariantCulture);

    public string RecycleRoot { get; } = Path.Combine(targetPath, TargetMetadataPaths.FolderName, "recycle-bin");

    /// <summary>True when the manifest knows <paramref name="relativePath"/> with exactly <paramref name="contentHash"/>.</summary>
    public bool IsUnchanged(string relativePath, string? contentHash)
    {
        if (string.IsNullOrEmpty(contentHash) || hashLookup is null) return false;
        return string.Equals(hashLookup(relativePath), contentHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Moves a file of the target into this run's folder of the bin.</summary>
    public Task RecycleAsync(string physicalPath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string relative = Path.GetRelativePath(targetPath, physicalPath);
        string dest = Path.Combine(RecycleRoot, _runFolderName, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        for (int n = 1; File.Exists(dest); n++)
            dest = Path.Combine(RecycleRoot, _runFolderName, relative + "~" + n);
        File.Move(physicalPath, dest);
        return Task.CompletedTask;
    }

    public Task<RecycleBinSummary> GetSummaryAsync(CancellationToken ct) => Task.Run(() =>
    {
        int count = 0;
        long bytes = 0;
        DateTime? oldest = null;
        foreach (var run in RunFolders())
        {
            foreach (var f in run.Folder.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                count++;
                bytes += f.Length;
                if (oldest is null || run.RecycledUtc < oldest) oldest = run.RecycledUtc;
            }
        }
        return new RecycleBinSummary(count, bytes, oldest);
    }, ct);

    /// <summary>Deletes the run folders older than <paramref name="retentionDays"/> days; 0 or less keeps all.</summary>
    public Task<RecycleCleanupResult> CleanupAsync(int retentionDays, CancellationToken ct) => Task.Run(() =>
    {
        if (retentionDays <= 0) return new RecycleCleanupResult(0, 0);
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        int deleted = 0;
        long freed = 0;
        foreach (var run in RunFolders().Where(r => r.RecycledUtc < cutoff))
        {
            ct.ThrowIfCancellationRequested();
            long size = run.Folder.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            run.Folder.Delete(recursive: true);
            deleted++;
            freed += size;
        }
        return new RecycleCleanupResult(deleted, freed);
    }, ct);

    /// <summary>Empties the bin.</summary>
    public Task PurgeAllAsync(CancellationToken ct) => Task.Run(() =>
    {
        if (Directory.Exists(RecycleRoot)) Directory.Delete(RecycleRoot, recursive: true);
    }, ct);

    private IEnumerable<(DirectoryInfo Folder, DateTime RecycledUtc)> RunFolders()
    {
        var root = new DirectoryInfo(RecycleRoot);
        if (!root.Exists) yield break;
        foreach (var dir in root.EnumerateDirectories())
        {
            var when = DateTime.TryParseExact(dir.Name, RunFolderFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed : dir.CreationTimeUtc;
            yield return (dir, when);
        }
    }
}

public sealed record RecycleBinSummary(int FileCount, long TotalBytes, DateTime? OldestDate);

public sealed record RecycleCleanupResult(int DeletedFolders, long FreedBytes);
