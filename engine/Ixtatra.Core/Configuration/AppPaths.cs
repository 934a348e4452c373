namespace Ixtatra.Core.Configuration;

/// <summary>
/// The per-user config folder and the files in it: %APPDATA%\Ixtatra on Windows,
/// $XDG_CONFIG_HOME/Ixtatra (default ~/.config/Ixtatra) elsewhere. The folder may not exist yet.
/// </summary>
public static class AppPaths
{
    public static string ConfigDir
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixtatra");
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var root = !string.IsNullOrEmpty(xdg) && Path.IsPathRooted(xdg)
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(root, "Ixtatra");
        }
    }

    public static string JobsPath => Path.Combine(ConfigDir, "jobs.json");
    public static string AppSettingsPath => Path.Combine(ConfigDir, "settings.json");
    public static string DpapiVaultPath => Path.Combine(ConfigDir, "vault.dpapi");
    public static string MasterVaultPath => Path.Combine(ConfigDir, "vault.master");
}
