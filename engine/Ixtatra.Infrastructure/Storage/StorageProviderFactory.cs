/*
 * Picks the storage for a target from its encryption format. A single-archive format gets an
 * ArchiveTargetSource for reading and cannot be written file by file. Any other format gets a
 * PerFileStorage that carries the extension, password, key size, normalized compression, buffer
 * and recycle bin. Restore folders get a plain PerFileStorage.
 */
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Storage;

namespace Ixtatra.Infrastructure.Storage;

/// <summary>Builds the readers and writers of a target in its storage mode, and the writer of a restore folder.</summary>
public sealed class StorageProviderFactory
{
    /// <summary>
    /// Reading needs no compression, buffer size or recycle bin.
    /// </summary>
    public ITargetSource CreateTargetSource(string targetPath, EncryptionSettings encryption, string? password) =>
        encryption.Format.IsSingleArchive
            ? new ArchiveTargetSource(targetPath, NeededPassword(encryption, password))
            : PerFile(targetPath, encryption, password, null, 0, null);

    public IFileSink CreateTargetSink(string targetPath, EncryptionSettings encryption, string? password, int bufferSizeBytes,
        CompressionSettings? compression = null, RecycleBin? recycleBin = null)
    {
        if (encryption.Format.IsSingleArchive)
            throw new NotSupportedException("A single-archive target is written as a whole, not file by file.");
        return PerFile(targetPath, encryption, password, compression, bufferSizeBytes, recycleBin);
    }

    /// <summary>Writes plain files into a source or restore folder, keeping their times.</summary>
    public IFileSink CreateSourceSinkForRestore(string rootPath, int bufferSizeBytes) =>
        new PerFileStorage(rootPath, null, null, 0, null, bufferSizeBytes, null);

    /// <summary>
    /// The extension is passed only when the format uses one, and compression is first normalized
    /// by the format.
    /// </summary>
    private static PerFileStorage PerFile(string targetPath, EncryptionSettings encryption, string? password,
        CompressionSettings? compression, int bufferSize, RecycleBin? recycleBin) =>
        new(targetPath,
            encryption.Format.UsesPerFileExtension ? NormalizeExtension(encryption.FileExtension, encryption.Mode) : null,
            NeededPassword(encryption, password), encryption.AesKeySize,
            compression is null ? null : encryption.Format.Normalize(compression), bufferSize, recycleBin);

    internal static string? NeededPassword(EncryptionSettings encryption, string? password)
    {
        if (!encryption.Format.NeedsPassword) return null;
        // A null or empty password throws only when the format needs one.
        return string.IsNullOrEmpty(password)
            ? throw new InvalidOperationException("This target's mode needs its password.")
            : password;
    }

    internal static string NormalizeExtension(string? extension, EncryptionMode mode)
    {
        // A blank extension takes the mode's default; " abc" becomes ".abc", and ".abc" is kept as
        // it is.
        if (string.IsNullOrWhiteSpace(extension)) return EncryptionDefaults.DefaultExtensionFor(mode);
        extension = extension.Trim();
        return extension.StartsWith('.') ? extension : "." + extension;
    }
}
