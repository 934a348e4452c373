/*
 * Keeps named secrets in one file encrypted with Windows DPAPI under the current user's scope. The
 * file is read and decrypted once, on the first call, and the dictionary is then cached in memory.
 * Every change rewrites the whole file from that cache. A semaphore serializes all calls, so
 * loading and rewriting never overlap.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Ixtatra.Core.Secrets;

namespace Ixtatra.Infrastructure.Secrets;

/// <summary>A vault file protected with Windows DPAPI for the current user.</summary>
[SupportedOSPlatform("windows")]
internal sealed class DpapiSecretStore(string path) : ISecretStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Dictionary<string, byte[]>? _entries;

    public async Task<byte[]?> GetAsync(string id, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var entries = await LoadAsync(ct);
            return entries.TryGetValue(id, out var value) ? value.ToArray() : null;
        }
        finally { _gate.Release(); }
    }

    public async Task ApplyAsync(IReadOnlyDictionary<string, byte[]?> entries, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var current = await LoadAsync(ct);
            SecretFile.Apply(current, entries);
            var plain = SecretFile.Serialize(current);
            var data = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            CryptographicOperations.ZeroMemory(plain);
            await AtomicFile.WriteAllBytesAsync(path, data, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// After the first call this returns the cached dictionary. A missing file yields an empty one,
    /// so the file first appears with the first ApplyAsync.
    /// </summary>
    private async Task<Dictionary<string, byte[]>> LoadAsync(CancellationToken ct)
    {
        if (_entries is not null) return _entries;
        if (!File.Exists(path)) return _entries = new();
        var plain = ProtectedData.Unprotect(await File.ReadAllBytesAsync(path, ct), null, DataProtectionScope.CurrentUser);
        _entries = SecretFile.Deserialize(plain);
        CryptographicOperations.ZeroMemory(plain);
        return _entries;
    }
}
