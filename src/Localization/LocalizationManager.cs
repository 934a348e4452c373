using System.Globalization;
using Ixtatra.Core.Configuration;
using Ixtatra.Infrastructure.Configuration;

namespace Ixtatra.App.Localization;

/// <summary>Switches the language of the texts read from now on (windows opened afterwards).</summary>
public static class LocalizationManager
{
    /// <param name="culture">A culture name such as "de"; null selects the language saved in the About window.</param>
    public static void LoadLanguage(string? culture)
    {
        var info = culture is null ? Strings.Resolve(SavedLanguage()) : new CultureInfo(culture);
        CultureInfo.CurrentUICulture = info;
        CultureInfo.DefaultThreadCurrentUICulture = info;
    }

    private static LanguageSetting SavedLanguage()
    {
        try
        {
            return new AppSettingsStore(AppPaths.AppSettingsPath).LoadAsync().GetAwaiter().GetResult().Language;
        }
        catch
        {
            // Unreadable settings: fall back to the system language.
            return LanguageSetting.Auto;
        }
    }
}
