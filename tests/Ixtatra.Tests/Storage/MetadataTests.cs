/*
 * Round-trips backup metadata through the storage classes. The theory saves a target manifest
 * under three encryption modes, one of them a single-archive target. It checks where the file
 * lands, whether its entries can be read as plain text, and that loading returns an equal record.
 * A wrong password, or a folder with no manifest, loads as null rather than throwing. The second
 * test appends run records through separate RunHistoryStore instances and checks that they come
 * back in append order with stats, status and failures intact.
 */
using Ixtatra.Core.Configuration;
using Ixtatra.Core.History;
using Ixtatra.Core.Manifest;
using Ixtatra.Infrastructure.Manifest;

namespace Ixtatra.Tests.Storage;

public sealed class MetadataTests : StorageTestBase
{
    [Theory]
    [InlineData(EncryptionMode.ZipNoPassword, null, false)]
    [InlineData(EncryptionMode.ZipPerFileAes256, "pw", false)]
    [InlineData(EncryptionMode.SingleArchive7zAes256, "pw", true)]
    public async Task Manifest_SavesAndLoads_EncryptedWhereTheModeEncryptsMetadata(EncryptionMode mode, string? password, bool singleArchive)
    {
        var enc = Enc(mode);
        // A single-archive target is a file path rather than a folder, and the manifest location
        // is derived from it.
        string target = singleArchive ? Path.Combine(Target, "backup.zip") : Target;
        var manifest = new TargetManifest(2, new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc), "run-1", mode, ".zip", 256,
            HashAlgorithmKind.Xxhash3_128,
            [new ManifestEntry("a/b.txt", 12, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), ContentHash: "abc", Algorithm: CompressionAlgorithm.Store, Level: 0)]);

        await new ManifestStore(target, singleArchive, enc, password).SaveAsync(manifest, Ct);

        // The location depends on whether the format encrypts metadata, so it is asked from
        // TargetMetadataPaths rather than hard-coded.
        string path = TargetMetadataPaths.ManifestPath(target, singleArchive, enc.Format.EncryptsMetadata);
        Assert.True(File.Exists(path));
        // With a password, the entry path must not appear in the file text; with none it must. For
        // example, ZipNoPassword with a null password expects "a/b.txt" to be readable.
        Assert.Equal(password is not null, !(await File.ReadAllTextAsync(path, Ct)).Contains("a/b.txt"));
        var loaded = await new ManifestStore(target, singleArchive, enc, password).LoadAsync(Ct);
        Assert.NotNull(loaded);
        // Entries are cleared before the record comparison because a collection member would
        // otherwise be compared by reference; the entries are then compared element by element.
        Assert.Equal(manifest with { Entries = [] }, loaded with { Entries = [] });
        Assert.Equal(manifest.Entries, loaded.Entries);

        if (password is not null)
            Assert.Null(await new ManifestStore(target, singleArchive, enc, "wrong").LoadAsync(Ct));
        // A folder that holds no manifest also loads as null.
        Assert.Null(await new ManifestStore(Path.Combine(Dir, "elsewhere"), false, enc, password).LoadAsync(Ct));
    }

    [Fact]
    public async Task RunHistory_AppendsAndLoadsOldestFirst()
    {
        string path = TargetMetadataPaths.RunHistoryPath(Target, false);
        var store = new RunHistoryStore(path);
        // A history file that does not exist yet loads as an empty list.
        Assert.Empty(await store.LoadAsync(Ct));

        RunRecord Record(DateTime start, RunStatus status) => new(
            RunId: RunRecord.NewId(start), StartedUtc: start, FinishedUtc: start.AddSeconds(3), DurationMs: 3000,
            Status: status, Mode: RunMode.Backup,
            Stats: new RunStats(Considered: 5, Copied: 3, SkippedFiles: 1, FailedFiles: 1, Restored: 1,
                TotalBytes: 100, ProcessedBytes: 80, ThroughputMBps: 1.5),
            Failures: ["x.txt: denied"], HostName: "host", AppVersion: "1.0");

        var first = Record(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), RunStatus.PartialFailure);
        var second = Record(new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), RunStatus.Cancelled);
        await store.AppendAsync(first, Ct);
        // A fresh instance appends the second record, so the order comes from the file and not
        // from state held in one instance.
        await new RunHistoryStore(path).AppendAsync(second, Ct);

        var loaded = await new RunHistoryStore(path).LoadAsync(Ct);
        Assert.Equal([first.RunId, second.RunId], loaded.Select(r => r.RunId));
        Assert.Equal(first.Stats, loaded[0].Stats);
        // ProcessedFiles is never passed to the constructor, so its value is derived from the
        // other counts.
        Assert.Equal(4, loaded[0].Stats.ProcessedFiles);
        Assert.Equal(RunStatus.Cancelled, loaded[1].Status);
        Assert.Equal(["x.txt: denied"], loaded[1].Failures);
        Assert.StartsWith(TargetMetadataPaths.MetadataDirectory(Target, false), path);
    }
}
