namespace Ixtatra.Core.Configuration;

/// <summary>What a storage mode can do: the single source of truth for the target editor and the engine.</summary>
public sealed class ArchiveFormat
{
    private readonly CompressionAlgorithm[] _algorithms;

    internal ArchiveFormat(EncryptionMode mode, ArchiveLayout layout, EncryptionScheme encryption, params CompressionAlgorithm[] algorithms)
    {
        Mode = mode;
        Layout = layout;
        Encryption = encryption;
        _algorithms = algorithms;
    }

    public EncryptionMode Mode { get; }
    public ArchiveLayout Layout { get; }
    public EncryptionScheme Encryption { get; }
    /// <summary>Single archives are one ZIP file too.</summary>
    public ContainerFormat Container => ContainerFormat.Zip;

    public bool NeedsPassword => Encryption != EncryptionScheme.None;
    public bool IsSingleArchive => Layout == ArchiveLayout.SingleFile;
    public bool UsesPerFileExtension => Layout == ArchiveLayout.PerFile;
    public bool SupportsAesKeySize => Encryption == EncryptionScheme.WinZipAes;
    /// <summary>Replaced and removed files can be kept in a bin beside per-file and plain targets.</summary>
    public bool SupportsRecycleBin => !IsSingleArchive;
    /// <summary>The manifest is encrypted with the target password.</summary>
    public bool EncryptsMetadata => NeedsPassword;

    public bool SupportsCompression => _algorithms.Length > 0;
    public bool Supports(CompressionAlgorithm algorithm) => Array.IndexOf(_algorithms, algorithm) >= 0;
    public CompressionAlgorithm DefaultAlgorithm => Supports(CompressionAlgorithm.Deflate) ? CompressionAlgorithm.Deflate : CompressionAlgorithm.Store;

    /// <summary>
    /// Adjusts a compression choice to what this format supports: an unsupported algorithm becomes
    /// the default one at its default level, a level is clamped to its algorithm's range. A format
    /// without compression returns the choice unchanged (it is not used).
    /// </summary>
    public CompressionSettings Normalize(CompressionSettings compression)
    {
        if (!SupportsCompression) return compression;
        if (!Supports(compression.Algorithm))
            return new CompressionSettings(DefaultAlgorithm, CompressionRange.For(DefaultAlgorithm).Default);
        var level = compression.EffectiveLevel;
        return level == compression.Level ? compression : compression with { Level = level };
    }
}

public static class ArchiveFormats
{
    private static readonly CompressionAlgorithm[] Zip = [CompressionAlgorithm.Store, CompressionAlgorithm.Deflate];

    private static readonly ArchiveFormat[] All =
    [
        new(EncryptionMode.None, ArchiveLayout.Plain, EncryptionScheme.None),
        new(EncryptionMode.ZipNoPassword, ArchiveLayout.PerFile, EncryptionScheme.None, Zip),
        new(EncryptionMode.ZipPerFileAes256, ArchiveLayout.PerFile, EncryptionScheme.WinZipAes, Zip),
        new(EncryptionMode.SingleArchive7zLite, ArchiveLayout.SingleFile, EncryptionScheme.None, Zip),
        new(EncryptionMode.SingleArchive7zAes256, ArchiveLayout.SingleFile, EncryptionScheme.Aes256, Zip),
    ];

    public static ArchiveFormat For(EncryptionMode mode) =>
        (int)mode >= 0 && (int)mode < All.Length ? All[(int)mode] : All[0];
}
