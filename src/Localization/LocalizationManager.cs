using System.Globalization;

namespace Ixtatra.App.Localization;

/// <summary>Switches the language of the texts read from now on (windows opened afterwards).</summary>
public static class LocalizationManager
{
    /// <param name="culture">A culture name such as "de"; null selects the language saved in the About window, as at start.</param>
    public static void LoadLanguage(string? culture)
    {
        if (culture is null) { Program.ApplySavedCulture(); return; }
        var info = new CultureInfo(culture);
        CultureInfo.CurrentUICulture = info;
        CultureInfo.DefaultThreadCurrentUICulture = info;
    }
}
