/*
 * Tests how JobPlanner turns diff items into file operations for one unencrypted target. Planner
 * builds a profile and target spec with the chosen conflict and only-on-target policies and an
 * optional 30-day recycle bin. Item builds a DiffItem whose source and target entries fit its
 * kind. Two theories check each policy's outcome for a single item. A fact checks that asked
 * decisions override the policy and that the output pairs one operation with each input item in
 * order.
 */
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Conflicts;
using Ixtatra.Core.Operations;
using Ixtatra.Core.Planning;
using Ixtatra.Core.Scanning;

namespace Ixtatra.Tests.Comparing;

public sealed class JobPlannerTests
{
    private static readonly FileEntry Old = new("f", 1, new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// Young differs from Old only by being one hour later, so items compare by time and never by
    /// size.
    /// </summary>
    private static readonly FileEntry Young = Old with { LastWriteTimeUtc = Old.LastWriteTimeUtc.AddHours(1) };

    private static JobPlanner Planner(ConflictPolicy conflict, OnlyOnTargetPolicy onlyOnTarget, bool recycleBin = false)
    {
        var spec = new TargetSpec(Guid.NewGuid(), "/t", new EncryptionSettings(EncryptionMode.None, "", 0), false,
            TargetSystemType.Auto, -1, -1, -1, -1, recycleBin ? new RecycleBinSettings(true, 30) : null);
        var profile = new BackupProfile(Guid.NewGuid(), "job", ["/s"], [spec],
            new ComparisonRule(ComparisonMode.SizeAndModifiedTime, TimeSpan.FromSeconds(2)), conflict, false, 6, onlyOnTarget);
        return new JobPlanner(profile, spec);
    }

    /// <summary>
    /// Source-only items have no target entry, target-only items have no source entry, and
    /// SourceNewer puts the younger entry on the source. Every other kind puts the older entry on
    /// the source and the younger one on the target.
    /// </summary>
    private static DiffItem Item(string path, DiffKind kind, bool excluded = false) => kind switch
    {
        DiffKind.SourceOnly => new(path, Old, null, kind, excluded),
        DiffKind.TargetMissingFromSource => new(path, null, Old, kind, excluded),
        DiffKind.SourceNewer => new(path, Young, Old, kind, excluded),
        _ => new(path, Old, Young, kind, excluded),
    };

    [Theory]
    [InlineData(ConflictPolicy.PreferNewer, DiffKind.TargetNewer, FileOperationKind.RestoreToSource)]
    [InlineData(ConflictPolicy.PreferNewer, DiffKind.Conflict, FileOperationKind.AskUser)]
    [InlineData(ConflictPolicy.PreferSource, DiffKind.TargetNewer, FileOperationKind.Update)]
    [InlineData(ConflictPolicy.PreferTarget, DiffKind.Conflict, FileOperationKind.RestoreToSource)]
    [InlineData(ConflictPolicy.AlwaysAsk, DiffKind.TargetNewer, FileOperationKind.AskUser)]
    [InlineData(ConflictPolicy.SkipConflicts, DiffKind.Conflict, FileOperationKind.Skip)]
    [InlineData(ConflictPolicy.SkipConflicts, DiffKind.SourceNewer, FileOperationKind.Update)]
    public void ConflictPolicyDecidesWhatHappensToAConflict(ConflictPolicy policy, DiffKind kind, FileOperationKind expected)
    {
        // With no decisions, the policy alone decides. PreferNewer restores a newer target but
        // asks about a conflict, while SkipConflicts skips conflicts yet still updates a newer
        // source.
        var op = Assert.Single(Planner(policy, OnlyOnTargetPolicy.Skip).Plan([Item("f", kind)], decisions: null));
        Assert.Equal(expected, op.Kind);
    }

    [Theory]
    [InlineData(OnlyOnTargetPolicy.Restore, false, FileOperationKind.RestoreToSource)]
    [InlineData(OnlyOnTargetPolicy.Remove, false, FileOperationKind.Delete)]
    [InlineData(OnlyOnTargetPolicy.Remove, true, FileOperationKind.RecycleBin)]
    [InlineData(OnlyOnTargetPolicy.Skip, true, FileOperationKind.Skip)]
    public void OnlyOnTargetPolicyDecidesWhatHappensToATargetOnlyFile(OnlyOnTargetPolicy policy, bool recycleBin, FileOperationKind expected)
    {
        // AlwaysAsk plays no part here, since a target-only item is governed by the only-on-target
        // policy. Remove becomes RecycleBin when the bin is enabled and Delete otherwise.
        var op = Assert.Single(Planner(ConflictPolicy.AlwaysAsk, policy, recycleBin)
            .Plan([Item("f", DiffKind.TargetMissingFromSource)], decisions: null));
        Assert.Equal(expected, op.Kind);
    }

    [Fact]
    public void AskedDecisionsWinAndEveryItemGetsOneOperationInOrder()
    {
        DiffItem[] items =
        [
            Item("new", DiffKind.SourceOnly),
            Item("same", DiffKind.Identical),
            Item("excluded", DiffKind.SourceOnly, excluded: true),
            Item("use-source", DiffKind.TargetNewer),
            Item("use-target", DiffKind.Conflict),
            Item("skip", DiffKind.TargetNewer),
            Item("unasked", DiffKind.Conflict),
        ];
        // Decisions are keyed by relative path and looked up without regard to case.
        var decisions = new Dictionary<string, ConflictDecision>(StringComparer.OrdinalIgnoreCase)
        {
            ["use-source"] = ConflictDecision.UseSource,
            ["use-target"] = ConflictDecision.UseTarget,
            ["skip"] = ConflictDecision.Skip,
        };

        var ops = Planner(ConflictPolicy.AlwaysAsk, OnlyOnTargetPolicy.Skip).Plan(items, decisions);

        // The excluded item is skipped even though it is source-only, and the unasked conflict
        // falls back to AlwaysAsk. The three decided items follow their decisions: Update for
        // UseSource, RestoreToSource for UseTarget, and Skip for Skip.
        Assert.Equal(
            [FileOperationKind.Copy, FileOperationKind.Skip, FileOperationKind.Skip, FileOperationKind.Update,
             FileOperationKind.RestoreToSource, FileOperationKind.Skip, FileOperationKind.AskUser],
            ops.Select(o => o.Kind));
        // Each operation carries its own input item, in the same order, so the item list and the
        // operation list pair one to one.
        Assert.Equal(items, ops.Select(o => o.Item));
    }
}
