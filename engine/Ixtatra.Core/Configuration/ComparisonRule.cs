namespace Ixtatra.Core.Configuration;

/// <summary>How a source file is compared with its target copy.</summary>
public sealed record ComparisonRule(ComparisonMode Mode, TimeSpan MTimeTolerance);
