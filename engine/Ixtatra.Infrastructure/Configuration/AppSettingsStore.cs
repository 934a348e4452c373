/*
 * Loads and saves the app settings as JSON through JsonFiles. Loading falls back to
 * AppSettings.Default when the file is missing, holds null, or can't be parsed or read.
 */
using System.Text.Json;
using Ixtatra.Core.Configuration;

namespace Ixtatra.Infrastructure.Configuration;

/// <summary>The settings file.</summary>
public sealed class AppSettingsStore(string path)
{
    /// <summary>The saved settings; the defaults when the file is missing or unreadable.</summary>
    public async Task<AppSettings> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(path)) return AppSettings.Default;
        try
        {
            return await JsonFiles.ReadAsync<AppSettings>(path, ct).ConfigureAwait(false) ?? AppSettings.Default;
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            return AppSettings.Default;
        }
    }

    /// <summary>
    /// Writes the file through JsonFiles, which creates the folder when it is missing.
    /// </summary>
    public Task SaveAsync(AppSettings settings, CancellationToken ct = default) => JsonFiles.WriteAsync(path, settings, ct);
}
