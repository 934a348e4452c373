using Ixtatra.Core.Configuration;
using Ixtatra.Core.Scanning;

namespace Ixtatra.Core.Comparing;

/// <summary>
/// Decides how a file present on both sides compares under a <see cref="ComparisonRule"/>:
/// equal sizes (and, unless the rule compares sizes only, last-write times within the tolerance)
/// are identical; otherwise the later write time says which side is newer.
/// </summary>
public sealed class FileComparer
{
    public DiffKind Compare(FileEntry source, FileEntry target, ComparisonRule rule)
    {
        var tolerance = rule.MTimeTolerance.Duration();
        var delta = source.LastWriteTimeUtc - target.LastWriteTimeUtc;
        // A negative size is unknown and so never tells the sides apart.
        var sameSize = source.Size < 0 || target.Size < 0 || source.Size == target.Size;
        var sameTime = delta.Duration() <= tolerance;

        if (sameSize && (sameTime || rule.Mode == ComparisonMode.SizeOnly))
            return DiffKind.Identical;
        if (sameTime)
            return DiffKind.Conflict;
        return delta > TimeSpan.Zero ? DiffKind.SourceNewer : DiffKind.TargetNewer;
    }
}
