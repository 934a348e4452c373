/*
 * Checks how each encryption mode's archive format adjusts a requested compression setting, which
 * flags it reports, and which default extension it uses. It also checks how a compression range
 * clamps levels for each algorithm. For BackupProfile.CompressionFor, it checks when the job level
 * applies and when the target's own setting does. For TargetSystemDetector, it checks how
 * per-target tuning overrides combine with the preset for a system type, and what type a path is
 * detected as. All tests are pure calls with no files written.
 */
using Ixtatra.Core.Configuration;
using Ixtatra.Infrastructure.Detection;

namespace Ixtatra.Tests.Configuration;

public sealed class FormatAndTuningTests
{
    /// <summary>
    /// Traced rows: ZipNoPassword turns Lzma2Lite 2 into Deflate 6 and clamps Deflate 12 to 9.
    /// Store always ends at level 0. The Lite single archive turns Zstd 3 into Deflate 6. Mode None
    /// keeps Lzma2Lite 5 unchanged.
    /// </summary>
    [Theory]
    // mode, requested algorithm/level, expected algorithm/level after Normalize, default extension
    [InlineData(EncryptionMode.None, CompressionAlgorithm.Lzma2Lite, 5, CompressionAlgorithm.Lzma2Lite, 5, ".zip")]
    [InlineData(EncryptionMode.ZipNoPassword, CompressionAlgorithm.Lzma2Lite, 2, CompressionAlgorithm.Deflate, 6, ".zip")]
    [InlineData(EncryptionMode.ZipNoPassword, CompressionAlgorithm.Deflate, 12, CompressionAlgorithm.Deflate, 9, ".zip")]
    [InlineData(EncryptionMode.ZipPerFileAes256, CompressionAlgorithm.Store, 7, CompressionAlgorithm.Store, 0, ".zaes")]
    [InlineData(EncryptionMode.SingleArchive7zLite, CompressionAlgorithm.Zstd, 3, CompressionAlgorithm.Deflate, 6, ".zip")]
    [InlineData(EncryptionMode.SingleArchive7zAes256, CompressionAlgorithm.Deflate, 4, CompressionAlgorithm.Deflate, 4, ".zip")]
    public void EachModeNormalizesCompressionAndHasAKnownDefaultExtension(EncryptionMode mode,
        CompressionAlgorithm algorithm, int level, CompressionAlgorithm expectedAlgorithm, int expectedLevel, string extension)
    {
        var format = ArchiveFormats.For(mode);

        Assert.Equal(new CompressionSettings(expectedAlgorithm, expectedLevel), format.Normalize(new(algorithm, level)));
        Assert.Equal(extension, EncryptionDefaults.DefaultExtensionFor(mode));
        // Upper-casing the extension checks that recognising a default extension does not depend
        // on letter case.
        Assert.True(EncryptionDefaults.IsKnownDefault(extension.ToUpperInvariant()));
        // An implication: only a format that compresses must support its own default algorithm.
        Assert.True(!format.SupportsCompression || format.Supports(format.DefaultAlgorithm));
        // Exactly the two AES modes both need a password and encrypt metadata; every other mode
        // must fail at least one of the two.
        Assert.Equal(mode is EncryptionMode.ZipPerFileAes256 or EncryptionMode.SingleArchive7zAes256, format.NeedsPassword && format.EncryptsMetadata);
        // Only the two single-archive modes are single archives, and only the two Zip modes name
        // each file with the per-file extension.
        Assert.Equal(mode is EncryptionMode.SingleArchive7zLite or EncryptionMode.SingleArchive7zAes256, format.IsSingleArchive);
        Assert.Equal(mode is EncryptionMode.ZipNoPassword or EncryptionMode.ZipPerFileAes256, format.UsesPerFileExtension);
    }

    [Fact]
    public void CustomExtensionIsNoKnownDefaultAndStoreHasNoLevels()
    {
        Assert.False(EncryptionDefaults.IsKnownDefault(".bak"));
        // Store has no level range, so any requested level, here 6, clamps to 0. Deflate spans 0
        // to 9, so 42 clamps to 9.
        var store = CompressionRange.For(CompressionAlgorithm.Store);
        Assert.False(store.HasLevels);
        Assert.Equal(0, store.Clamp(6));
        var deflate = CompressionRange.For(CompressionAlgorithm.Deflate);
        Assert.True(deflate.HasLevels);
        Assert.Equal((0, 9), (deflate.Min, deflate.Clamp(42)));
    }

    [Theory]
    [InlineData(0, CompressionAlgorithm.Store, 0)]
    [InlineData(12, CompressionAlgorithm.Deflate, 9)]
    public void JobLevelAppliesWhereTheTargetHasNoCompression(int jobLevel, CompressionAlgorithm algorithm, int level)
    {
        // The spec never sets Compression, so the target gives no setting and the job level must
        // decide.
        var spec = Spec(TargetSystemType.LocalSsd, -1, -1, -1, -1);
        var job = new BackupProfile(Guid.NewGuid(), "j", ["/s"], [spec],
            new ComparisonRule(ComparisonMode.SizeOnly, TimeSpan.Zero), ConflictPolicy.SkipConflicts, false, jobLevel, OnlyOnTargetPolicy.Skip);

        // Job level 0 yields Store at 0, and 12 yields Deflate clamped to 9.
        Assert.Equal(new CompressionSettings(algorithm, level), job.CompressionFor(spec));
        // Once the target carries its own Compression, that setting wins over the job level.
        Assert.Equal(new CompressionSettings(CompressionAlgorithm.Store, 0),
            job.CompressionFor(spec with { Compression = new(CompressionAlgorithm.Store, 0) }));
    }

    /// <summary>
    /// Builds a ZipNoPassword target where -1 for block size, parallelism, retries and delay leaves
    /// each value to the preset.
    /// </summary>
    private static TargetSpec Spec(TargetSystemType type, int blockKb, int parallel, int retries, int delay) =>
        new(Guid.NewGuid(), "", new EncryptionSettings(EncryptionMode.ZipNoPassword, ".zip", 256),
            false, type, blockKb, parallel, retries, delay, null);

    [Fact]
    public void OverridesWinOverThePreset()
    {
        const TargetSystemType type = TargetSystemType.LocalHdd;
        var preset = TargetSystemDetector.Resolve(Spec(type, -1, -1, -1, -1));
        Assert.Equal(type, TargetSystemDetector.ResolveSystemType(Spec(type, -1, -1, -1, -1)));

        // When all four overrides are given, the preset is replaced entirely: 64 KB becomes 65536
        // bytes, then parallelism 7, retries 0 and delay 0.
        Assert.Equal(new TargetTuning(64 * 1024, 7, 0, 0), TargetSystemDetector.Resolve(Spec(type, 64, 7, 0, 0)));
        // Block size and parallelism of 0 mean "no override"; retries keep 0 as a real value.
        Assert.Equal(preset with { MaxRetries = 9 }, TargetSystemDetector.Resolve(Spec(type, 0, 0, 9, -1)));
    }

    [Fact]
    public void DetectionOfABlankOrMissingPathFallsBack()
    {
        // An empty path falls back to LocalSsd, and a UNC share path is classed as Network.
        Assert.Equal(TargetSystemType.LocalSsd, TargetSystemDetector.Detect(""));
        Assert.Equal(TargetSystemType.Network, TargetSystemDetector.Detect(@"\\server\share\backup"));
        // A path that does not exist must still resolve to a concrete type, never Auto.
        Assert.NotEqual(TargetSystemType.Auto, TargetSystemDetector.Detect("/no/such/folder/anywhere"));
    }
}
