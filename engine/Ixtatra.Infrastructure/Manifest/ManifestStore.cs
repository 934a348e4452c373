/*
 * Stores a target's manifest as JSON, either plain or sealed with AES-GCM. The encryption format
 * is read once at construction and also picks the file name. SaveAsync serializes the manifest,
 * encrypts it when required and writes it through AtomicFile. LoadAsync reverses these steps and
 * returns null for a missing, undecryptable or corrupt file. Encrypt and Decrypt share one byte
 * layout, and both derive the key from the password using the salt stored in the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.History;
using Ixtatra.Core.Manifest;

namespace Ixtatra.Infrastructure.Manifest;

/// <summary>
/// Loads and saves a target's manifest at <see cref="TargetMetadataPaths.ManifestPath"/>. Where the mode encrypts
/// metadata the file is AES-256-GCM sealed with a key derived from the target password.
/// </summary>
public sealed class ManifestStore(string targetPath, bool isSingleArchive, EncryptionSettings encryption, string? password)
{
    private static readonly byte[] Magic = "IXM1"u8.ToArray();
    /// <summary>
    /// The sealed layout is a 4-byte magic, a 16-byte salt, a 12-byte nonce, a 16-byte tag, then
    /// ciphertext the same length as the JSON. A 100-byte manifest therefore becomes 148 bytes.
    /// </summary>
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, Iterations = 100_000;
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    private readonly bool _encrypted = encryption.Format.EncryptsMetadata;

    public string FilePath => TargetMetadataPaths.ManifestPath(targetPath, isSingleArchive, _encrypted);

    /// <summary>The manifest, or null when it is missing, cannot be decrypted with the password, or is corrupt.</summary>
    public async Task<TargetManifest?> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(FilePath)) return null;
        var data = await File.ReadAllBytesAsync(FilePath, ct).ConfigureAwait(false);
        // A wrong password fails the GCM tag check with a CryptographicException and returns null,
        // the same as a corrupt file. The InvalidOperationException for a missing password is not
        // caught here.
        try
        {
            if (_encrypted) data = Decrypt(data);
            return JsonSerializer.Deserialize<TargetManifest>(data, Json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or InvalidDataException) { return null; }
    }

    public async Task SaveAsync(TargetManifest manifest, CancellationToken ct)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
        if (_encrypted) data = Encrypt(data);
        await AtomicFile.WriteAllBytesAsync(FilePath, data, ct).ConfigureAwait(false);
    }

    private byte[] Encrypt(byte[] plain)
    {
        // A fresh salt and nonce are made on every save, so each write uses a new key and no nonce
        // is reused under a key.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[Magic.Length + SaltSize + NonceSize + TagSize + plain.Length];
        Magic.CopyTo(output, 0);
        salt.CopyTo(output, Magic.Length);
        nonce.CopyTo(output, Magic.Length + SaltSize);
        using var aes = new AesGcm(DeriveKey(salt), TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(Magic.Length + SaltSize + NonceSize + TagSize),
            output.AsSpan(Magic.Length + SaltSize + NonceSize, TagSize));
        return output;
    }

    private byte[] Decrypt(byte[] data)
    {
        int header = Magic.Length + SaltSize + NonceSize + TagSize;
        // Short or foreign files are rejected before the costly key derivation.
        if (data.Length < header || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Not an encrypted manifest.");
        var salt = data.AsSpan(Magic.Length, SaltSize);
        var plain = new byte[data.Length - header];
        using var aes = new AesGcm(DeriveKey(salt), TagSize);
        aes.Decrypt(data.AsSpan(Magic.Length + SaltSize, NonceSize), data.AsSpan(header),
            data.AsSpan(Magic.Length + SaltSize + NonceSize, TagSize), plain);
        return plain;
    }

    private byte[] DeriveKey(ReadOnlySpan<byte> salt)
    {
        // Both save and load reach this check, so neither proceeds without a password.
        if (string.IsNullOrEmpty(password))
            throw new InvalidOperationException("The target's manifest is encrypted and needs the target password.");
        // PBKDF2 with SHA-256 and 100,000 iterations produces a 32-byte key, which selects
        // AES-256.
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
    }
}
