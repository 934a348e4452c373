namespace Ixtatra.Core.Configuration;

/// <summary>
/// One backup target. The four tuning overrides use -1 for "none" (block size and parallelism
/// also treat 0 or less as none). For single-archive modes <see cref="Path"/> is the archive file.
/// No password is ever part of a spec.
/// </summary>
public sealed record TargetSpec(
    Guid Id,
    string Path,
    EncryptionSettings Encryption,
    bool RememberPassword,
    TargetSystemType SystemType,
    int BlockSizeKBOverride,
    int ParallelismOverride,
    int MaxRetriesOverride,
    int RetryDelayMsOverride,
    RecycleBinSettings? RecycleBin,
    string? Name = null)
{
    /// <summary>Null: the job's legacy level applies (see <see cref="BackupProfile.CompressionFor"/>).</summary>
    public CompressionSettings? Compression { get; init; }
}

/// <summary>Keeps replaced and removed files; <see cref="RetentionDays"/> 0 keeps them until emptied by hand.</summary>
public sealed record RecycleBinSettings(bool Enabled, int RetentionDays)
{
    /// <summary>Days after which binned files are purged; 0 = no automatic purge.</summary>
    public int EffectiveRetentionDays => Enabled && RetentionDays > 0 ? Math.Min(RetentionDays, 365) : 0;
}

/// <summary>The I/O settings a run uses for one target.</summary>
public sealed record TargetTuning(int BufferSizeBytes, int Parallelism, int MaxRetries, int RetryInitialDelayMs);
