/*
 * Drives whole runs on real temporary folders, using the inherited storage helpers for
 * directories, file writes, timestamps and the sink factory. BackupAsync chains the pieces as the
 * main window does for a per-file target. The factory opens the target, DiffOrchestrator compares
 * source and target, target and source sinks are created, and BackupCoordinator applies the diff.
 * The tests then check, through reports, events, the recycle bin and files on disk, several
 * behaviours. These are incremental backup with recycling, full and incremental restore,
 * target-only file policies, conflict resolution, cancellation with checkpoints, and a locked
 * source file. A last test covers the single-archive path through SingleArchiveRunner.
 */
using Ixtatra.Core.Comparing;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Conflicts;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Operations;
using Ixtatra.Core.Resilience;
using Ixtatra.Core.Scanning;
using Ixtatra.Core.Storage;
using Ixtatra.Infrastructure.Scanning;
using Ixtatra.Infrastructure.Storage;
using Ixtatra.Tests.Storage;

namespace Ixtatra.Tests.Runs;

public sealed class RunsTests : StorageTestBase
{
    private const string Password = "s3cret";
    /// <summary>
    /// The values are block size 65536 bytes, parallelism 4, 1 retry and a delay of 1, in
    /// TargetTuning's order.
    /// </summary>
    private static readonly TargetTuning Tuning = new(65536, 4, 1, 1);

    private string Source => Path.Combine(Dir, "src");

    /// <summary>
    /// Calls the callback directly on the reporting thread. Progress&lt;T&gt; would post it through
    /// a synchronization context, so events might arrive after the run returns and a cancel from
    /// the callback would come late.
    /// </summary>
    private sealed class Sync<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private static string Read(string root, string relativePath) => File.ReadAllText(Path.Combine(root, relativePath));

    /// <summary>
    /// The profile compares files by size and modification time with 2 seconds of tolerance, and
    /// sets job compression level 6.
    /// </summary>
    private BackupProfile Profile(ConflictPolicy conflict = ConflictPolicy.SkipConflicts, OnlyOnTargetPolicy onlyOnTarget = OnlyOnTargetPolicy.Skip) =>
        new(Guid.NewGuid(), "job", [Source], [], new ComparisonRule(ComparisonMode.SizeAndModifiedTime, TimeSpan.FromSeconds(2)),
            conflict, false, 6, onlyOnTarget);

    /// <summary>
    /// Gives every encrypted mode the .zaes extension and no extension for None. Tuning values of
    /// -1 leave the preset in place, and an enabled recycle bin is set only when asked for.
    /// </summary>
    private TargetSpec Spec(EncryptionMode mode, bool recycle = false, string? path = null) =>
        new(Guid.NewGuid(), path ?? Target, new EncryptionSettings(mode, mode == EncryptionMode.None ? "" : ".zaes", 256),
            false, TargetSystemType.LocalSsd, -1, -1, -1, -1, recycle ? new RecycleBinSettings(true, 30) : null);

    /// <summary>
    /// Only formats that need a password get one; other modes pass null.
    /// </summary>
    private static string? PasswordFor(TargetSpec spec) => spec.Encryption.Format.NeedsPassword ? Password : null;

    /// <summary>A backup as the main window runs one per-file target: diff, sinks, then the coordinator.</summary>
    private async Task<RunReport> BackupAsync(BackupProfile profile, TargetSpec spec,
        IReadOnlyDictionary<string, ConflictDecision>? decisions = null, List<FileRunEvent>? events = null)
    {
        string? pwd = PasswordFor(spec);
        var targetSource = Factory.CreateTargetSource(spec.Path, spec.Encryption, pwd);
        var diff = await new DiffOrchestrator(new FileSystemScanner(), new FileComparer())
            .ComputeAsync(Source, spec.Path, targetSource, profile.Comparison, Ct);
        // The sink receives a recycle bin only when the target enables one, which decides whether
        // replaced or removed files are kept.
        var bin = spec.RecycleBin?.Enabled == true ? new RecycleBin(spec.Path) : null;
        var sink = Factory.CreateTargetSink(spec.Path, spec.Encryption, pwd, 65536, profile.CompressionFor(spec), bin);
        var sourceSink = Factory.CreateSourceSinkForRestore(Source, 65536);
        // Tuning allows 4 parallel workers, so event appends are done under a lock on the list.
        return await new BackupCoordinator().RunAsync(profile, spec, Tuning, diff, decisions, sink, targetSource, sourceSink,
            RetryPolicy.FromTuning(1, 1), events is null ? null : new Sync<FileRunEvent>(e => { lock (events) events.Add(e); }),
            null, null, Ct);
    }

    private static void AssertSameFiles(string expectedRoot, string actualRoot, TimeSpan timeTolerance, params string[] paths)
    {
        foreach (var path in paths)
        {
            string expected = Path.Combine(expectedRoot, path), actual = Path.Combine(actualRoot, path);
            Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(actual));
            // Modification times must round-trip within the tolerance as well as the content.
            Assert.InRange(File.GetLastWriteTimeUtc(actual) - File.GetLastWriteTimeUtc(expected), -timeTolerance, timeTolerance);
        }
    }

    [Theory]
    [InlineData(EncryptionMode.None)]
    [InlineData(EncryptionMode.ZipPerFileAes256)]
    public async Task BacksUpChangesAndRestoresFullyAndIncrementally(EncryptionMode mode)
    {
        var spec = Spec(mode, recycle: true);
        var profile = Profile(onlyOnTarget: OnlyOnTargetPolicy.Remove);
        Write(Source, "keep.txt", "keep", T0);
        Write(Source, "sub/changed.txt", "v1", T0);
        Write(Source, "gone.txt", "bye", T0);
        var first = await BackupAsync(profile, spec);
        Assert.Equal((3, 0), (first.Copied, first.Failures.Count));
        Assert.Equal(3, first.WrittenEntries.Count);
        // Every written entry carries a 32-byte content hash.
        Assert.All(first.WrittenEntries, e => Assert.Equal(32, e.ContentHash.Length));

        Write(Source, "sub/changed.txt", "version two", T0.AddHours(1));
        Write(Source, "new.txt", "new", T0.AddHours(1));
        File.Delete(Path.Combine(Source, "gone.txt"));
        var events = new List<FileRunEvent>();
        var second = await BackupAsync(profile, spec, events: events);

        // The second run copies the changed and new files and skips keep.txt. Removing gone.txt
        // counts as recycled, not deleted, because the bin is enabled.
        Assert.Equal((2, 1, 0, 0), (second.Copied, second.Skipped, second.Deleted, second.Failures.Count));
        Assert.Equal(2, second.Recycled); // the replaced changed.txt and the removed gone.txt
        Assert.Equal(["new.txt", "sub/changed.txt"], second.WrittenEntries.Select(e => e.RelativePath).Order());
        // The removed file reports InProgress then Completed, while the unchanged file reports
        // only Skipped.
        Assert.Equal([FileRunState.InProgress, FileRunState.Completed],
            events.Where(e => e.RelativePath == "gone.txt").Select(e => e.State));
        Assert.Equal([FileRunState.Skipped], events.Where(e => e.RelativePath == "keep.txt").Select(e => e.State));
        var binned = await new RecycleBin(Target).GetSummaryAsync(Ct);
        Assert.Equal(2, binned.FileCount);

        // Restore takes a non-null password, so mode None passes an empty one.
        string pwd = PasswordFor(spec) ?? "", full = Path.Combine(Dir, "full"), incremental = Path.Combine(Dir, "inc");
        var restore = new RestoreCoordinator(new FileSystemScanner());
        var fullReport = await restore.RunAsync(Target, Factory.CreateTargetSource(Target, spec.Encryption, pwd),
            Factory.CreateSourceSinkForRestore(full, 65536), parallelism: 2, progress: null, ct: Ct, retryPolicy: RetryPolicy.FromTuning(0, 0));
        // A full restore brings back only the three current files; gone.txt stays in the bin.
        Assert.Equal((3, 0), (fullReport.Restored, fullReport.Failures.Count));
        Assert.False(File.Exists(Path.Combine(full, "gone.txt")));
        AssertSameFiles(Source, full, TimeSpan.Zero, "keep.txt", "sub/changed.txt", "new.txt");

        // The incremental folder holds an identical keep.txt and a local changed.txt that is newer
        // than the backup.
        Write(incremental, "keep.txt", "keep", T0);
        Write(incremental, "sub/changed.txt", "local edit", T0.AddHours(2));
        var incReport = await restore.RunIncrementalAsync(incremental, Target, Factory.CreateTargetSource(Target, spec.Encryption, pwd),
            Factory.CreateSourceSinkForRestore(incremental, 65536), profile.Comparison, ConflictPolicy.PreferNewer, 2, null, Ct,
            RetryPolicy.FromTuning(0, 0));
        // With PreferNewer the newer local changed.txt is kept and the identical keep.txt is
        // skipped, so only new.txt is restored: 1 restored and 2 skipped.
        Assert.Equal((1, 2), (incReport.Restored, incReport.Skipped));
        AssertSameFiles(Source, incremental, TimeSpan.Zero, "keep.txt", "new.txt");
        Assert.Equal("local edit", Read(incremental, "sub/changed.txt"));
    }

    /// <summary>
    /// Skip leaves only.txt on the target alone, and Restore also copies it into the source. Remove
    /// deletes it, or moves it into the bin when recycling is on.
    /// </summary>
    [Theory]
    [InlineData(OnlyOnTargetPolicy.Skip, false, "target")]
    [InlineData(OnlyOnTargetPolicy.Restore, false, "both")]
    [InlineData(OnlyOnTargetPolicy.Remove, false, "deleted")]
    [InlineData(OnlyOnTargetPolicy.Remove, true, "binned")]
    public async Task HandlesTargetOnlyFilesPerPolicy(OnlyOnTargetPolicy policy, bool recycle, string outcome)
    {
        Write(Source, "a.txt", "a", T0);
        Write(Target, "only.txt", "only", T0);
        var report = await BackupAsync(Profile(onlyOnTarget: policy), Spec(EncryptionMode.None, recycle));

        bool onTarget = File.Exists(Path.Combine(Target, "only.txt")), inSource = File.Exists(Path.Combine(Source, "only.txt"));
        Assert.Equal(outcome is "target" or "both", onTarget);
        Assert.Equal(outcome == "both", inSource);
        Assert.Equal(outcome == "both" ? 1 : 0, report.Restored);
        Assert.Equal(outcome == "deleted" ? 1 : 0, report.Deleted);
        Assert.Equal(outcome == "binned" ? 1 : 0, report.Recycled);
        Assert.Equal(outcome == "binned" ? 1 : 0, (await new RecycleBin(Target).GetSummaryAsync(Ct)).FileCount);
        if (outcome == "both") AssertSameFiles(Target, Source, TimeSpan.Zero, "only.txt");
    }

    [Theory]
    [InlineData(ConflictPolicy.PreferNewer, null, "target")]
    [InlineData(ConflictPolicy.PreferSource, null, "source")]
    [InlineData(ConflictPolicy.PreferTarget, null, "target")]
    [InlineData(ConflictPolicy.SkipConflicts, null, "none")]
    [InlineData(ConflictPolicy.AlwaysAsk, null, "none")]
    [InlineData(ConflictPolicy.AlwaysAsk, ConflictDecision.UseTarget, "target")]
    public async Task ResolvesATargetNewerConflictPerPolicyAndDecision(ConflictPolicy policy, ConflictDecision? decision, string winner)
    {
        Write(Source, "doc.txt", "source side", T0);
        // The target copy differs and is an hour newer, which makes a conflict where the target is
        // newer.
        Write(Target, "doc.txt", "target side!", T0.AddHours(1));
        var decisions = decision is { } d ? new Dictionary<string, ConflictDecision> { ["doc.txt"] = d } : null;

        var report = await BackupAsync(Profile(policy), Spec(EncryptionMode.None), decisions);

        // null! is never compared, because the two asserts below pick the original texts whenever
        // the winner is none.
        string expected = winner == "source" ? "source side" : winner == "target" ? "target side!" : null!;
        Assert.Equal(winner == "none" ? "source side" : expected, Read(Source, "doc.txt"));
        Assert.Equal(winner == "none" ? "target side!" : expected, Read(Target, "doc.txt"));
        // Copied means source to target, restored means target to source, and skipped leaves both
        // sides untouched. AlwaysAsk without a decision skips, while a given decision is applied.
        Assert.Equal((winner == "source" ? 1 : 0, winner == "target" ? 1 : 0, winner == "none" ? 1 : 0),
            (report.Copied, report.Restored, report.Skipped));
    }

    [Fact]
    public async Task CancelMidRunThrowsWithThePartialReportAndCheckpointsWhatWasWritten()
    {
        // Writes 60 files of lengths 1 to 60.
        for (int i = 0; i < 60; i++) Write(Source, $"f{i:D2}.txt", new string('x', i + 1), T0);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(Ct);
        var checkpoints = new List<int>();
        int completed = 0;
        var events = new Sync<FileRunEvent>(e =>
        {
            // Cancels when the 55th file completes; with parallelism 1 no further file is in
            // flight.
            if (e.State == FileRunState.Completed && ++completed == 55) cts.Cancel();
        });
        var spec = Spec(EncryptionMode.None);
        var profile = Profile();
        var targetSource = Factory.CreateTargetSource(Target, spec.Encryption, null);
        var diff = await new DiffOrchestrator(new FileSystemScanner(), new FileComparer())
            .ComputeAsync(Source, Target, targetSource, profile.Comparison, Ct);

        // The coordinator throws BackupCanceledException, which still carries the counts and
        // entries written before the cancel.
        var ex = await Assert.ThrowsAsync<BackupCanceledException>(() => new BackupCoordinator().RunAsync(
            profile, spec, Tuning with { Parallelism = 1 }, diff, null, Factory.CreateTargetSink(Target, spec.Encryption, null, 4096),
            targetSource, Factory.CreateSourceSinkForRestore(Source, 4096), RetryPolicy.FromTuning(0, 0), events, null,
            entries => { checkpoints.Add(entries.Count); return Task.CompletedTask; }, cts.Token));

        Assert.Equal(55, ex.PartialReport.Copied);
        Assert.Equal(55, ex.PartialReport.WrittenEntries.Count);
        Assert.All(ex.PartialReport.WrittenEntries, e => Assert.True(File.Exists(Path.Combine(Target, e.RelativePath))));
        // Exactly one checkpoint of 50 entries ran, and none was added when the cancel came at 55.
        Assert.Equal([50], checkpoints);
        // Exactly 55 files exist on the target, so no 56th file was left behind.
        Assert.Equal(55, Directory.GetFiles(Target).Length);
    }

    [Fact]
    public async Task AnUnreadableFileIsAFailureWhileTheRestIsCopied()
    {
        Write(Source, "a.txt", "a", T0);
        Write(Source, "locked.txt", "l", T0);
        Write(Source, "z.txt", "z", T0);
        var progress = new List<RunProgress>();
        // Holds locked.txt open with no sharing during the run so reading it fails.
        using (new FileStream(Path.Combine(Source, "locked.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var events = new List<FileRunEvent>();
            var report = await BackupAsync(Profile(), Spec(EncryptionMode.ZipPerFileAes256), events: events);

            Assert.Equal(2, report.Copied);
            var failure = Assert.Single(report.Failures);
            // In per-file AES mode the failed read is classed as an Encrypt operation.
            Assert.Equal(("locked.txt", FileOperationKind.Encrypt), (failure.RelativePath, failure.Kind));
            Assert.Contains(events, e => e is { RelativePath: "locked.txt", State: FileRunState.Failed, Error: not null });
        }
        // After the lock is released, z.txt, which comes after the locked file, was still written
        // with the .zaes suffix, while no output exists for locked.txt.
        Assert.True(File.Exists(Path.Combine(Target, "z.txt.zaes")));
        Assert.False(File.Exists(Path.Combine(Target, "locked.txt.zaes")));
    }

    [Theory]
    [InlineData(EncryptionMode.SingleArchive7zLite, CompressionAlgorithm.Store)]
    [InlineData(EncryptionMode.SingleArchive7zLite, CompressionAlgorithm.Deflate)]
    [InlineData(EncryptionMode.SingleArchive7zAes256, CompressionAlgorithm.Store)]
    [InlineData(EncryptionMode.SingleArchive7zAes256, CompressionAlgorithm.Deflate)]
    public async Task BacksUpToASingleArchiveAndExtractsIt(EncryptionMode mode, CompressionAlgorithm algorithm)
    {
        // The archive is a single file inside an out folder that does not exist yet.
        var spec = Spec(mode, path: Path.Combine(Dir, "out", "backup.zip"));
        string? pwd = PasswordFor(spec);
        var profile = Profile();
        var compression = new CompressionSettings(algorithm, 6);
        Write(Source, "a.txt", string.Concat(Enumerable.Repeat("compress me ", 500)), T0);
        Write(Source, "sub/b.txt", "b", T0);
        var runner = new SingleArchiveRunner(new FileSystemScanner());
        var first = await runner.BackupAsync(profile, spec, null, pwd, compression, null, null, null, Ct);
        Assert.Equal((2, 0, 2), (first.Copied, first.Failures.Count, first.WrittenEntries.Count));

        Write(Source, "sub/b.txt", "b changed", T0.AddHours(1));
        var events = new List<FileRunEvent>();
        // Passing the first run's entries lets the second run skip the unchanged a.txt and rewrite
        // only b.txt.
        var second = await runner.BackupAsync(profile, spec, null, pwd, compression, first.WrittenEntries, new Sync<FileRunEvent>(events.Add), null, Ct);
        Assert.Equal((1, 1), (second.Copied, second.Skipped));
        Assert.Equal(FileRunState.Skipped, events.Last(e => e.RelativePath == "a.txt").State);
        // After the second run, diffing the source against the archive must show every item as
        // Identical.
        var diff = await runner.ComputeDiffAsync(Source, spec.Path, pwd, profile.Comparison, Ct);
        Assert.All(diff.Items, item => Assert.Equal(DiffKind.Identical, item.Kind));

        string outDir = Path.Combine(Dir, "extracted");
        var extracted = await runner.ExtractAsync(spec.Path, pwd, outDir, null, Ct);
        Assert.Equal((2, 0), (extracted.Restored, extracted.Failures.Count));
        // Allows 2 seconds of timestamp difference, unlike the zero tolerance used for per-file
        // targets.
        AssertSameFiles(Source, outDir, TimeSpan.FromSeconds(2), "a.txt", "sub/b.txt");

        if (pwd is not null)
        {
            // A wrong password makes extraction report both files as failures instead of throwing.
            var wrong = await runner.ExtractAsync(spec.Path, "wrong", Path.Combine(Dir, "wrong"), null, Ct);
            Assert.Equal((0, 2), (wrong.Restored, wrong.Failures.Count));
        }
    }
}
