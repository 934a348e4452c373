/*
 * Shared JSON read and write helpers for the config stores. One options instance means saved and
 * loaded files agree on the format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixtatra.Infrastructure.Configuration;

/// <summary>Reads and writes the config files as indented JSON with enum names.</summary>
internal static class JsonFiles
{
    /// <summary>
    /// Case-insensitive names let hand-edited property names load. Enums are written and read as
    /// their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static async Task<T?> ReadAsync<T>(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, ct).ConfigureAwait(false);
    }

    public static async Task WriteAsync<T>(string path, T value, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // File.Create replaces the content of an existing file. The folder is created just above,
        // so the first save to a new path works.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, Options, ct).ConfigureAwait(false);
    }
}
