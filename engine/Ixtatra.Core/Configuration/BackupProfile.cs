namespace Ixtatra.Core.Configuration;

/// <summary>A backup job: one source (the UI models exactly one), its targets and its rules.</summary>
public sealed record BackupProfile(
    Guid Id,
    string Name,
    IReadOnlyList<string> Sources,
    IReadOnlyList<TargetSpec> Targets,
    ComparisonRule Comparison,
    ConflictPolicy Conflict,
    bool FailOnEncryptionError,
    int CompressionLevel,
    OnlyOnTargetPolicy OnlyOnTarget)
{
    public IReadOnlyList<ExclusionRule> Exclusions { get; init; } = [];

    /// <summary>The target's own compression, else the job's legacy level, normalized to the target's format.</summary>
    public CompressionSettings CompressionFor(TargetSpec spec) =>
        spec.Encryption.Format.Normalize(spec.Compression ?? CompressionSettings.FromLegacyLevel(CompressionLevel));
}

/// <summary>All jobs, as the jobs file holds them.</summary>
public sealed class JobCollection
{
    public IReadOnlyList<BackupProfile> Jobs { get; init; } = [];
}

/// <summary>One exclusion; disabled and invalid rules exclude nothing.</summary>
public sealed record ExclusionRule(ExclusionKind Kind, string Pattern, bool Enabled);
