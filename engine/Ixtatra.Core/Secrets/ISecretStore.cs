namespace Ixtatra.Core.Secrets;

/// <summary>A vault of remembered secrets (target passwords), keyed by an id.</summary>
public interface ISecretStore
{
    /// <summary>The secret stored under <paramref name="id"/>, or null when there is none.</summary>
    Task<byte[]?> GetAsync(string id, CancellationToken ct);

    /// <summary>Stores every entry; an entry whose value is null removes that id.</summary>
    Task ApplyAsync(IReadOnlyDictionary<string, byte[]?> entries, CancellationToken ct = default);
}
