using Ixtatra.Core.Configuration;
using Ixtatra.Core.Conflicts;
using Ixtatra.Core.Operations;
using Ixtatra.Core.Scanning;

namespace Ixtatra.Core.Planning;

/// <summary>
/// Turns a per-file target's diff into one operation per item, from the job's conflict and
/// only-on-target policies and the target's recycle bin.
/// </summary>
public sealed class JobPlanner(BackupProfile profile, TargetSpec spec)
{
    /// <summary>
    /// One operation per item, in the items' order. <paramref name="decisions"/> (keyed by relative
    /// path) settles conflicts the user was asked about; they win over the policy.
    /// </summary>
    public IReadOnlyList<FileOperation> Plan(
        IReadOnlyList<DiffItem> items, IReadOnlyDictionary<string, ConflictDecision>? decisions)
    {
        var ops = new FileOperation[items.Count];
        for (var i = 0; i < items.Count; i++)
            ops[i] = new FileOperation(KindFor(items[i], decisions), items[i]);
        return ops;
    }

    private FileOperationKind KindFor(DiffItem item, IReadOnlyDictionary<string, ConflictDecision>? decisions)
    {
        if (item.Excluded) return FileOperationKind.Skip;
        switch (item.Kind)
        {
            case DiffKind.SourceOnly: return FileOperationKind.Copy;
            case DiffKind.Identical: return FileOperationKind.Skip;
            case DiffKind.TargetMissingFromSource: return ForTargetOnly();
        }

        if (decisions is not null && decisions.TryGetValue(item.RelativePath, out var decision))
            return decision switch
            {
                ConflictDecision.UseSource => FileOperationKind.Update,
                ConflictDecision.UseTarget => FileOperationKind.RestoreToSource,
                _ => FileOperationKind.Skip,
            };

        // A newer source is the ordinary backup case; only a newer target or an undecidable
        // difference is a conflict for the policy.
        if (item.Kind == DiffKind.SourceNewer) return FileOperationKind.Update;
        return profile.Conflict switch
        {
            ConflictPolicy.PreferSource => FileOperationKind.Update,
            ConflictPolicy.PreferTarget => FileOperationKind.RestoreToSource,
            ConflictPolicy.PreferNewer when item.Kind == DiffKind.TargetNewer => FileOperationKind.RestoreToSource,
            ConflictPolicy.SkipConflicts => FileOperationKind.Skip,
            _ => FileOperationKind.AskUser,
        };
    }

    private FileOperationKind ForTargetOnly() => profile.OnlyOnTarget switch
    {
        OnlyOnTargetPolicy.Restore => FileOperationKind.RestoreToSource,
        OnlyOnTargetPolicy.Remove => spec.RecycleBin?.Enabled == true ? FileOperationKind.RecycleBin : FileOperationKind.Delete,
        _ => FileOperationKind.Skip,
    };
}
