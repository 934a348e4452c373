using System.Globalization;
using Avalonia;
using Ixtatra.App.Localization;
using Ixtatra.Core.Configuration;
using Ixtatra.Infrastructure.Configuration;

namespace Ixtatra.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        ApplySavedCulture();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>Sets the UI culture from the saved language before the first string is looked up
    /// (static option tables read their texts when their types initialize).</summary>
    public static void ApplySavedCulture()
    {
        var language = LanguageSetting.Auto;
        try
        {
            language = new AppSettingsStore(AppPaths.AppSettingsPath).LoadAsync().GetAwaiter().GetResult().Language;
        }
        catch
        {
            // Unreadable settings: fall back to the system language.
        }
        var culture = Strings.Resolve(language);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // A language chosen in the settings window wins over the one saved from the About window.
        if (Services.AppSettings.Current.Language != "System")
            LocalizationManager.LoadLanguage(Services.AppSettings.Current.Language);
    }
}
