using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Ixtatra.Core.Configuration;

namespace Ixtatra.App.Services;

/// <summary>How the program searches; chosen again by the settings window's reset.</summary>
public enum SearchMode
{
    Name,
}

/// <summary>
/// The settings window's settings (language, theme, backup folder, update flag), shared by the
/// program through <see cref="Current"/> and kept as a JSON file in the config folder.
/// </summary>
public partial class AppSettings : ObservableObject
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The settings file; read once when <see cref="Current"/> is first used.</summary>
    public static string FilePath { get; set; } = Path.Combine(AppPaths.ConfigDir, "ui-settings.json");

    public static AppSettings Current { get; } = Load();

    /// <summary>"System" or a culture name such as "de".</summary>
    [ObservableProperty] private string _language = "System";
    /// <summary>"System", "Light" or "Dark".</summary>
    [ObservableProperty] private string _theme = "System";
    [ObservableProperty] private string _backupDirectory = AppDomain.CurrentDomain.BaseDirectory;
    [ObservableProperty] private bool _updatedAutomatically;
    [ObservableProperty] private DateTimeOffset? _lastCheckTime;
    [ObservableProperty] private SearchMode _searchMode = SearchMode.Name;

    /// <summary>Reads the settings file; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new AppSettings();
    }

    /// <summary>Writes <see cref="Current"/> to the settings file.</summary>
    public static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, JsonOptions));
    }
}
