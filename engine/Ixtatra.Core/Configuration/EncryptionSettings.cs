using System.Text.Json.Serialization;

namespace Ixtatra.Core.Configuration;

/// <summary>How a target stores its files. <see cref="FileExtension"/> carries its leading dot.</summary>
public sealed record EncryptionSettings(EncryptionMode Mode, string FileExtension, int AesKeySize)
{
    /// <summary>The mode's capabilities (derived, never stored).</summary>
    [JsonIgnore]
    public ArchiveFormat Format => ArchiveFormats.For(Mode);
}

/// <summary>Default per-file extensions for the storage modes.</summary>
public static class EncryptionDefaults
{
    /// <summary>Plain ZIPs keep ".zip"; password-protected per-file ZIPs get their own extension so Explorer doesn't try to open them.</summary>
    public const string ZipExtension = ".zip";
    public const string AesZipExtension = ".zaes";

    public static string DefaultExtensionFor(EncryptionMode mode) =>
        mode == EncryptionMode.ZipPerFileAes256 ? AesZipExtension : ZipExtension;

    /// <summary>True when the text is one of the defaults, i.e. not an extension the user typed.</summary>
    public static bool IsKnownDefault(string extension) =>
        string.Equals(extension, ZipExtension, StringComparison.OrdinalIgnoreCase)
        || string.Equals(extension, AesZipExtension, StringComparison.OrdinalIgnoreCase);
}
