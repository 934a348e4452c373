/*
 * Keeps named secrets in a password-protected vault file, which is decrypted once when it is
 * unlocked and then held in memory. CreateAsync or UnlockAsync derives the key and builds the
 * instance. GetAsync, ApplyAsync and ChangeMasterPasswordAsync share the in-memory entries, key
 * and salt under one semaphore, and each change rewrites the whole file with a fresh nonce.
 * Dispose wipes the key and the entries, after which those calls throw ObjectDisposedException.
 */
using System.Security.Cryptography;
using Ixtatra.Core.Secrets;

namespace Ixtatra.Infrastructure.Secrets;

/// <summary>
/// A vault file protected by a master password: the key is derived with PBKDF2-SHA256 from the
/// password and a random salt, the entries are sealed with AES-256-GCM.
/// File layout: magic "IXV1", salt (16), nonce (12), tag (16), ciphertext; magic, salt and nonce
/// are authenticated as associated data.
/// </summary>
public sealed class MasterPasswordSecretStore : ISecretStore, IDisposable
{
    private const int Iterations = 600_000, SaltSize = 16, NonceSize = 12, TagSize = 16, KeySize = 32;
    /// <summary>
    /// NonceOffset is 20 (4 magic bytes plus 16 salt bytes) and HeaderSize is 32. The tag then
    /// fills bytes 32 to 47 and the ciphertext starts at 48, so a vault is at least 48 bytes long.
    /// </summary>
    private const int NonceOffset = 4 + SaltSize, HeaderSize = NonceOffset + NonceSize;
    private static readonly byte[] Magic = "IXV1"u8.ToArray();

    private readonly string _path;
    private readonly Dictionary<string, byte[]> _entries;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private byte[] _key;
    private byte[] _salt;
    private bool _disposed;

    private MasterPasswordSecretStore(string path, byte[] key, byte[] salt, Dictionary<string, byte[]> entries)
    {
        _path = path;
        _key = key;
        _salt = salt;
        _entries = entries;
    }

    /// <summary>Creates a new, empty vault file at <paramref name="path"/> (its folder is created too).</summary>
    public static async Task<MasterPasswordSecretStore> CreateAsync(string path, string password, CancellationToken ct)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = await DeriveKeyAsync(password, salt, ct);
        // The empty vault is written before the instance exists, so the file is on disk even if
        // nothing is ever stored.
        await WriteAsync(path, key, salt, new Dictionary<string, byte[]>(), ct);
        return new MasterPasswordSecretStore(path, key, salt, new Dictionary<string, byte[]>());
    }

    /// <summary>Opens an existing vault file. A wrong password throws <see cref="UnauthorizedAccessException"/>.</summary>
    public static async Task<MasterPasswordSecretStore> UnlockAsync(string path, string password, CancellationToken ct)
    {
        var data = await File.ReadAllBytesAsync(path, ct);
        if (data.Length < HeaderSize + TagSize || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("The file is not a vault.");

        var salt = data.AsSpan(4, SaltSize).ToArray();
        var key = await DeriveKeyAsync(password, salt, ct);
        // GCM ciphertext is as long as the plaintext, so a 148-byte file holds 100 bytes of
        // serialized entries.
        var plain = new byte[data.Length - HeaderSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // Decrypt takes the nonce at 20, the ciphertext from 48, the tag at 32 and the first
            // 32 bytes as associated data. A wrong password, or any change to those bytes, fails
            // the tag check.
            aes.Decrypt(data.AsSpan(NonceOffset, NonceSize), data.AsSpan(HeaderSize + TagSize),
                        data.AsSpan(HeaderSize, TagSize), plain, data.AsSpan(0, HeaderSize));
        }
        catch (AuthenticationTagMismatchException)
        {
            // The derived key is wiped before the failure is reported, since no instance will own
            // it.
            CryptographicOperations.ZeroMemory(key);
            throw new UnauthorizedAccessException("Wrong master password.");
        }

        try
        {
            return new MasterPasswordSecretStore(path, key, salt, SecretFile.Deserialize(plain));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public async Task<byte[]?> GetAsync(string id, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _entries.TryGetValue(id, out var value) ? value.ToArray() : null;
        }
        finally { _gate.Release(); }
    }

    public async Task ApplyAsync(IReadOnlyDictionary<string, byte[]?> entries, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            SecretFile.Apply(_entries, entries);
            await WriteAsync(_path, _key, _salt, _entries, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Re-protects every entry with a key derived from <paramref name="newPassword"/> and a fresh salt.</summary>
    public async Task ChangeMasterPasswordAsync(string newPassword, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A fresh salt gives a new key. The current key and salt are replaced only after the
            // file has been rewritten with the new key.
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var key = await DeriveKeyAsync(newPassword, salt, ct);
            await WriteAsync(_path, key, salt, _entries, ct);
            CryptographicOperations.ZeroMemory(_key);
            _key = key;
            _salt = salt;
        }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_key);
        foreach (var value in _entries.Values) CryptographicOperations.ZeroMemory(value);
        _entries.Clear();
    }

    /// <summary>
    /// PBKDF2 with 600,000 iterations runs on the thread pool and gives a 32-byte key, so the
    /// cipher is AES-256.
    /// </summary>
    private static Task<byte[]> DeriveKeyAsync(string password, byte[] salt, CancellationToken ct) =>
        Task.Run(() => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize), ct);

    private static Task WriteAsync(string path, byte[] key, byte[] salt, Dictionary<string, byte[]> entries, CancellationToken ct)
    {
        var plain = SecretFile.Serialize(entries);
        var data = new byte[HeaderSize + TagSize + plain.Length];
        Magic.CopyTo(data, 0);
        salt.CopyTo(data, 4);
        // Each write draws a new random nonce, so one key never seals two files with the same
        // nonce.
        RandomNumberGenerator.Fill(data.AsSpan(NonceOffset, NonceSize));
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(data.AsSpan(NonceOffset, NonceSize), plain, data.AsSpan(HeaderSize + TagSize),
                        data.AsSpan(HeaderSize, TagSize), data.AsSpan(0, HeaderSize));
        CryptographicOperations.ZeroMemory(plain);
        return AtomicFile.WriteAllBytesAsync(path, data, ct);
    }
}
