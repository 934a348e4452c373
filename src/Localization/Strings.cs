using System.Globalization;
using System.Resources;
using Ixtatra.Core.Configuration;

namespace Ixtatra.App.Localization;

public static partial class Strings
{
    private static readonly ResourceManager Mgr =
        new("Ixtatra.App.Resources.Strings", typeof(Strings).Assembly);

    public static string Get(string key) =>
        Mgr.GetString(key, CultureInfo.CurrentUICulture) ?? $"[{key}]";

    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentUICulture, Get(key), args);

    /// <summary>Looks up the key like <see cref="Get"/>; the id of the generated accessors is not used.</summary>
    private static string L(int id, string key) => Get(key);

    /// <summary>
    /// Resolves a configured <see cref="LanguageSetting"/> to a concrete culture.
    /// </summary>
    public static CultureInfo Resolve(LanguageSetting setting) => setting switch
    {
        LanguageSetting.German => new CultureInfo("de"),
        LanguageSetting.English => new CultureInfo("en"),
        _ => DetectFromSystem()
    };

    /// <summary>
    /// The OS-preferred-language probe is <b>Windows-only</b>:
    /// <c>CultureInfo.InstalledUICulture</c> reflects the Windows display language
    /// (MUI). On Mac/Linux .NET has no equivalent API — on any cross-platform
    /// build this falls through to English unless the installed culture is German.
    /// </summary>
    private static CultureInfo DetectFromSystem()
    {
        var installed = CultureInfo.InstalledUICulture;
        return installed.TwoLetterISOLanguageName == "de"
            ? new CultureInfo("de")
            : new CultureInfo("en");
    }
}
