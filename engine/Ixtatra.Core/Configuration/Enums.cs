namespace Ixtatra.Core.Configuration;

/// <summary>Where remembered target passwords are kept.</summary>
public enum VaultKind
{
    /// <summary>DPAPI on Windows, master password elsewhere.</summary>
    Auto,
    Dpapi,
    MasterPassword,
    InMemoryOnly,
}

public enum LanguageSetting
{
    /// <summary>Follow the operating system's UI language.</summary>
    Auto,
    German,
    English,
}

public enum ComparisonMode
{
    /// <summary>Same size and last-write time within the tolerance.</summary>
    SizeAndModifiedTime,
    SizeOnly,
}

/// <summary>What a backup does with a file changed on both sides (or newer on the target).</summary>
public enum ConflictPolicy
{
    PreferNewer,
    PreferSource,
    PreferTarget,
    AlwaysAsk,
    SkipConflicts,
}

/// <summary>What a backup does with a file that exists only on the target.</summary>
public enum OnlyOnTargetPolicy
{
    /// <summary>Leave it on the target (zero value: a new job's default).</summary>
    Skip,
    /// <summary>Copy it back into the source.</summary>
    Restore,
    /// <summary>Remove it from the target (into the recycle bin where the target has one), after a confirmation.</summary>
    Remove,
}

/// <summary>How a target stores files.</summary>
public enum EncryptionMode
{
    /// <summary>Plain copies.</summary>
    None,
    /// <summary>One ZIP per file.</summary>
    ZipNoPassword,
    /// <summary>One AES-encrypted ZIP per file.</summary>
    ZipPerFileAes256,
    /// <summary>One archive file holding everything.</summary>
    SingleArchive7zLite,
    /// <summary>One AES-256 encrypted archive file.</summary>
    SingleArchive7zAes256,
}

public enum TargetSystemType
{
    /// <summary>Detect from the path.</summary>
    Auto,
    LocalSsd,
    LocalHdd,
    Usb,
    Network,
    Custom,
}

public enum CompressionAlgorithm
{
    Store,
    Deflate,
    Lzma2Lite,
    Zstd,
}

public enum ExclusionKind
{
    /// <summary>A relative path: the file or folder and everything under it.</summary>
    Path,
    /// <summary>A glob (<c>*.tmp</c>, <c>build/**</c>) on the name or the relative path.</summary>
    GlobPattern,
    /// <summary>A regular expression on the relative path.</summary>
    Regex,
}

public enum ContainerFormat
{
    Zip,
    SevenZip,
}

public enum EncryptionScheme
{
    None,
    ZipCrypto,
    Aes256,
    /// <summary>WinZip AES with the target's chosen key size.</summary>
    WinZipAes,
}

public enum ArchiveLayout
{
    /// <summary>Plain copies, no container.</summary>
    Plain,
    /// <summary>One container per file.</summary>
    PerFile,
    /// <summary>One archive file for the whole target.</summary>
    SingleFile,
}
