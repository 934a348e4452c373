using Ixtatra.Core.Configuration;
using Ixtatra.Core.Scanning;

namespace Ixtatra.Core.Manifest;

/// <summary>Content hash algorithm of a manifest's entries.</summary>
public enum HashAlgorithmKind { Xxhash3_128 }

/// <summary>One stored file: source-relative path, plain size and time, content hash (empty = unknown) and how it was compressed.</summary>
public sealed record ManifestEntry(
    string RelativePath, long Size, DateTime LastWriteUtc,
    string ContentHash = "", CompressionAlgorithm Algorithm = CompressionAlgorithm.Deflate, int Level = 6)
{
    /// <summary>The entry as a listed file, its time read as UTC.</summary>
    public FileEntry ToFileEntry() =>
        new FileEntry(RelativePath, Size, new DateTimeOffset(DateTime.SpecifyKind(LastWriteUtc, DateTimeKind.Utc)));
}

/// <summary>What a target holds, written after each run into the target's metadata folder.</summary>
public sealed record TargetManifest(
    int SchemaVersion, DateTime GeneratedAtUtc, string RunId, EncryptionMode EncryptionMode, string FileExtension,
    int AesKeySize, HashAlgorithmKind HashAlgorithm, IReadOnlyList<ManifestEntry> Entries);
