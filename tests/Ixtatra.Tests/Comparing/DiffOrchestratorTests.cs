/*
 * Tests diff computation on real folders. Each test writes source and target files with set
 * timestamps through StorageTestBase helpers. It then runs DiffOrchestrator with the file-system
 * scanner and comparer against an unencrypted storage source for the target, and checks the kind
 * of each resulting item. The cases cover classification with an exclusion filter, how comparison
 * mode and tolerance choose between identical, newer and conflict, and a manifest hint replacing
 * the target listing.
 */
using Ixtatra.Core.Comparing;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Filtering;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Scanning;
using Ixtatra.Infrastructure.Scanning;
using Ixtatra.Infrastructure.Storage;
using Ixtatra.Tests.Storage;

namespace Ixtatra.Tests.Comparing;

public sealed class DiffOrchestratorTests : StorageTestBase
{
    /// <summary>
    /// Two seconds of time tolerance under size-and-time comparison, used by most cases.
    /// </summary>
    private static readonly ComparisonRule TwoSeconds = new(ComparisonMode.SizeAndModifiedTime, TimeSpan.FromSeconds(2));

    private string Source => Path.Combine(Dir, "src");

    private Task<DiffResult> DiffAsync(ComparisonRule rule, IReadOnlyList<ManifestEntry>? hint = null, PathFilter? filter = null,
        string? target = null)
    {
        // Without an explicit target, the base class's Target folder is used.
        target ??= Target;
        // The target is read as unencrypted, with an empty password and 0 as the key size.
        var source = new StorageProviderFactory().CreateTargetSource(target, new EncryptionSettings(EncryptionMode.None, "", 0), null);
        return new DiffOrchestrator(new FileSystemScanner(), new FileComparer())
            .ComputeAsync(Source, target, source, rule, Ct, null, hint, filter);
    }

    [Fact]
    public async Task ClassifiesEachFileAndKeepsExcludedOnesFlagged()
    {
        Write(Source, "new.txt", "n", T0);
        Write(Source, "same.txt", "s", T0);
        Write(Target, "same.txt", "s", T0);
        Write(Source, "sub/dir/changed.txt", "changed", T0.AddHours(1));
        Write(Target, "sub/dir/changed.txt", "old", T0);
        Write(Source, "edited-on-target.txt", "a", T0);
        Write(Target, "edited-on-target.txt", "b", T0.AddHours(1));
        Write(Source, "build.log", "l", T0);
        Write(Target, "gone.txt", "g", T0);
        // Files under .ixtatra are written into the target but are missing from the expected list,
        // so the diff must leave that folder out.
        Write(Target, ".ixtatra/manifest.json", "{}", T0);
        Write(Target, ".ixtatra/recycle-bin/2024-05-01_12-00-00/old.txt", "o", T0);

        var diff = await DiffAsync(TwoSeconds,
            filter: PathFilter.Create([new ExclusionRule(ExclusionKind.GlobPattern, "*.log", true)]));

        // The expected items are in path order, as the diff must return them.
        Assert.Equal(
            [
                ("build.log", DiffKind.SourceOnly, true),
                ("edited-on-target.txt", DiffKind.TargetNewer, false),
                ("gone.txt", DiffKind.TargetMissingFromSource, false),
                ("new.txt", DiffKind.SourceOnly, false),
                ("same.txt", DiffKind.Identical, false),
                ("sub/dir/changed.txt", DiffKind.SourceNewer, false),
            ],
            diff.Items.Select(i => (i.RelativePath, i.Kind, i.Excluded)));
        var changed = diff.Items[^1];
        // The last item is sub/dir/changed.txt, whose sizes 7 and 3 are the byte lengths of
        // "changed" and "old".
        Assert.Equal((7L, 3L), (changed.Source!.Size, changed.Target!.Size));
        // Items[2] is gone.txt, which exists only on the target and so has no source entry.
        Assert.Null(diff.Items[2].Source);
    }

    [Theory]
    [InlineData(ComparisonMode.SizeOnly, 0, 3600, DiffKind.Identical)]
    [InlineData(ComparisonMode.SizeAndModifiedTime, 0, 3600, DiffKind.SourceNewer)]
    [InlineData(ComparisonMode.SizeAndModifiedTime, 0, 1, DiffKind.Identical)]
    [InlineData(ComparisonMode.SizeAndModifiedTime, 0, -10, DiffKind.TargetNewer)]
    [InlineData(ComparisonMode.SizeAndModifiedTime, 1, 0, DiffKind.Conflict)]
    public async Task ComparisonRuleDecidesBetweenIdenticalAndNewer(
        ComparisonMode mode, int extraSourceBytes, int sourceLaterSeconds, DiffKind expected)
    {
        // With 0 extra bytes both files are 4 bytes. SizeOnly ignores a one-hour gap, a one-second
        // gap falls within the 2-second tolerance, and a 10-second lead for the target makes it
        // newer. One extra byte at equal times is a conflict.
        Write(Source, "f.bin", "data" + new string('x', extraSourceBytes), T0.AddSeconds(sourceLaterSeconds));
        Write(Target, "f.bin", "data", T0);

        var diff = await DiffAsync(new ComparisonRule(mode, TimeSpan.FromSeconds(2)));

        Assert.Equal(expected, Assert.Single(diff.Items).Kind);
    }

    [Fact]
    public async Task ManifestHintStandsInForTheTargetListing()
    {
        Write(Source, "kept.txt", "k", T0);
        Write(Target, "unlisted.txt", "u", T0);

        // The hint's size 1 and time T0 match kept.txt in the source, so it is identical.
        // unlisted.txt never appears, because the target folder is not listed.
        var diff = await DiffAsync(TwoSeconds, hint: [new ManifestEntry("kept.txt", 1, T0, "abc")]);

        var item = Assert.Single(diff.Items);
        Assert.Equal(("kept.txt", DiffKind.Identical), (item.RelativePath, item.Kind));
    }
}
