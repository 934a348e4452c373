/*
 * Checks the recycle bin that keeps replaced and deleted target files. The first test fills a
 * target, then writes again through a sink wired to a RecycleBin whose hash lookup comes from a
 * dictionary, and checks which writes move the old file into the bin. The second test plants an
 * old run folder by hand, then checks retention cleanup and a full purge.
 */
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Storage;

namespace Ixtatra.Tests.Storage;

public sealed class RecycleBinTests : StorageTestBase
{
    [Fact]
    public async Task Sink_RecyclesReplacedAndRemovedFiles_ButNotUnchangedOnes()
    {
        var enc = Enc(EncryptionMode.ZipNoPassword);
        var first = Factory.CreateTargetSink(Target, enc, null, 4096, new CompressionSettings(CompressionAlgorithm.Deflate, 6));
        var sameHash = await WriteAsync(first, "same-hash.txt", "same", Time1);
        await WriteAsync(first, "same-time.txt", "old", Time1);
        await WriteAsync(first, "changed.txt", "old", Time1);
        await WriteAsync(first, "removed.txt", "gone", Time1);

        var hashes = new Dictionary<string, string> { ["same-hash.txt"] = sameHash.ContentHash };
        // The lookup knows a stored hash only for "same-hash.txt"; every other path gets null.
        var bin = new RecycleBin(Target, p => hashes.GetValueOrDefault(p));
        var sink = Factory.CreateTargetSink(Target, enc, null, 4096, null, bin);

        // The content matches the known hash, so the old file is not recycled even though its time
        // changed.
        Assert.False((await WriteAsync(sink, "same-hash.txt", "same", Time2)).Recycled);
        // The timestamp matches the stored file, so it is treated as unchanged and not recycled,
        // even though the content differs.
        Assert.False((await WriteAsync(sink, "same-time.txt", "new", Time1)).Recycled);
        // A new time and no known hash means a real replacement, so the old archive goes to the
        // bin.
        Assert.True((await WriteAsync(sink, "changed.txt", "new", Time2)).Recycled);
        Assert.True(await sink.DeleteAsync("removed.txt", Ct));
        Assert.False(File.Exists(sink.MapTargetPath("removed.txt")));

        // The bin holds the archived target files, ".zip" extension included, not plain copies.
        var binned = Directory.GetFiles(bin.RecycleRoot, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order();
        Assert.Equal(["changed.txt.zip", "removed.txt.zip"], binned);
        var listed = new List<string>();
        await foreach (var e in Factory.CreateTargetSource(Target, enc, null).ListAsync(Ct)) listed.Add(e.RelativePath);
        // "removed.txt" is gone from the target listing, while "changed.txt" stays with its new
        // version.
        Assert.Equal(["changed.txt", "same-hash.txt", "same-time.txt"], listed.Order());

        var summary = await bin.GetSummaryAsync(Ct);
        Assert.Equal(2, summary.FileCount);
        Assert.True(summary.TotalBytes > 0);
        // Both files were recycled during this run, so the oldest date the summary reports is
        // today's UTC date.
        Assert.Equal(DateTime.UtcNow.Date, summary.OldestDate?.Date);
    }

    [Fact]
    public async Task Cleanup_DeletesRunFoldersPastRetention_AndPurgeEmptiesTheBin()
    {
        var bin = new RecycleBin(Target);
        string old = Path.Combine(bin.RecycleRoot, "2000-01-01_00-00-00", "sub");
        Directory.CreateDirectory(old);
        await File.WriteAllTextAsync(Path.Combine(old, "f.txt"), "12345", Ct);
        Directory.CreateDirectory(Target);
        await File.WriteAllTextAsync(Path.Combine(Target, "g.txt"), "recent", Ct);
        await bin.RecycleAsync(Path.Combine(Target, "g.txt"), Ct);

        Assert.Equal(new DateTime(2000, 1, 1), (await bin.GetSummaryAsync(Ct)).OldestDate);
        // A retention of 0 deletes nothing, so zero does not mean "delete everything".
        Assert.Equal(new RecycleCleanupResult(0, 0), await bin.CleanupAsync(0, Ct));

        var result = await bin.CleanupAsync(30, Ct);
        // A 30-day retention removes only the old folder: one file of 5 bytes ("12345"), while the
        // recent "g.txt" stays.
        Assert.Equal(new RecycleCleanupResult(1, 5), result);
        var summary = await bin.GetSummaryAsync(Ct);
        Assert.Equal(1, summary.FileCount);

        await bin.PurgeAllAsync(Ct);
        Assert.Equal(0, (await bin.GetSummaryAsync(Ct)).FileCount);
        // A purge removes the bin root folder itself, not just its contents.
        Assert.False(Directory.Exists(bin.RecycleRoot));
    }
}
