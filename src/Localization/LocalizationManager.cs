using System.Globalization;
using Ixtatra.Core.Configuration;

namespace Ixtatra.App.Localization;

/// <summary>Switches the language of the texts read from now on (windows opened afterwards).</summary>
public static class LocalizationManager
{
    /// <param name="culture">A culture name such as "de"; null selects the system's language.</param>
    public static void LoadLanguage(string? culture)
    {
        var info = culture is null ? Strings.Resolve(LanguageSetting.Auto) : new CultureInfo(culture);
        CultureInfo.CurrentUICulture = info;
        CultureInfo.DefaultThreadCurrentUICulture = info;
    }
}
