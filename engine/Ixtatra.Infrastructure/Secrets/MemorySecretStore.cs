/*
 * Keeps secrets in a concurrent dictionary for the life of the process. Writes go through
 * SecretFile.Apply, and reads return a copy of the stored bytes, so callers never share the stored
 * arrays.
 */
using System.Collections.Concurrent;
using Ixtatra.Core.Secrets;

namespace Ixtatra.Infrastructure.Secrets;

/// <summary>Keeps secrets for the lifetime of the process only.</summary>
public sealed class MemorySecretStore : ISecretStore
{
    private readonly ConcurrentDictionary<string, byte[]> _entries = new();

    public Task<byte[]?> GetAsync(string id, CancellationToken ct) =>
        Task.FromResult(_entries.TryGetValue(id, out var value) ? value.ToArray() : null);

    public Task ApplyAsync(IReadOnlyDictionary<string, byte[]?> entries, CancellationToken ct = default)
    {
        SecretFile.Apply(_entries, entries);
        return Task.CompletedTask;
    }
}
