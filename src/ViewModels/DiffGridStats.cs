using System.Collections.Generic;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Operations;
using Ixtatra.Core.Scanning;

namespace Ixtatra.App.ViewModels;

/// <summary>
/// Action counts, the per-action size totals and the path index (<see cref="ByPath"/>)
/// of the diff grid.
/// </summary>
public sealed class DiffGridStats
{
    public int CountToTarget { get; init; }
    public int CountToSource { get; init; }
    public int CountRemoval { get; init; }
    public int CountConflict { get; init; }
    public int CountUnchanged { get; init; }
    public int CountExcluded { get; init; }

    public string SizeToTarget { get; init; } = "0 B";
    public string SizeToSource { get; init; } = "0 B";
    public string SizeRemoval { get; init; } = "0 B";

    public Dictionary<string, DiffItemViewModel> ByPath { get; init; }
}
