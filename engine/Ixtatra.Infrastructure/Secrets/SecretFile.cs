/*
 * Holds the JSON form used by the vault stores, where System.Text.Json writes each byte array as a
 * base64 string. It also holds the update rule for all stores: a null value removes its id, and
 * any other value is stored as a copy.
 */
using System.Text.Json;

namespace Ixtatra.Infrastructure.Secrets;

/// <summary>Serialization and entry updates shared by the secret stores.</summary>
internal static class SecretFile
{
    public static byte[] Serialize(Dictionary<string, byte[]> entries) =>
        JsonSerializer.SerializeToUtf8Bytes(entries);

    public static Dictionary<string, byte[]> Deserialize(byte[] json) =>
        JsonSerializer.Deserialize<Dictionary<string, byte[]>>(json) ?? new();

    public static void Apply(IDictionary<string, byte[]> target, IReadOnlyDictionary<string, byte[]?> entries)
    {
        foreach (var (id, value) in entries)
        {
            if (value is null) target.Remove(id);
            else target[id] = value.ToArray();
        }
    }
}
