namespace Ixtatra.Core.Configuration;

/// <summary>Program-wide settings (the settings file).</summary>
public sealed record AppSettings(VaultKind Vault, LanguageSetting Language, bool ShowDiffFilterRow, string? LastSeenVersion)
{
    public static AppSettings Default => new(VaultKind.Auto, LanguageSetting.Auto, false, null);

    /// <summary>Exclusions applied to every job.</summary>
    public IReadOnlyList<ExclusionRule> GlobalExclusions { get; init; } = [];
}
