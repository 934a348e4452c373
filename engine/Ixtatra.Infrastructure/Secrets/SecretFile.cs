using System.Text.Json;

namespace Ixtatra.Infrastructure.Secrets;

/// <summary>Serialization and atomic writing shared by the file-backed secret stores.</summary>
internal static class SecretFile
{
    public static byte[] Serialize(Dictionary<string, byte[]> entries) =>
        JsonSerializer.SerializeToUtf8Bytes(entries);

    public static Dictionary<string, byte[]> Deserialize(byte[] json) =>
        JsonSerializer.Deserialize<Dictionary<string, byte[]>>(json) ?? new();

    public static void Apply(Dictionary<string, byte[]> target, IReadOnlyDictionary<string, byte[]?> entries)
    {
        foreach (var (id, value) in entries)
        {
            if (value is null) target.Remove(id);
            else target[id] = value.ToArray();
        }
    }

    /// <summary>Writes beside the file first, then replaces it, so a failed write leaves the old vault intact.</summary>
    public static async Task WriteAsync(string path, byte[] data, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, data, ct);
        File.Move(temp, path, overwrite: true);
    }
}
