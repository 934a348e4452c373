using Avalonia;
using Ixtatra.App.Localization;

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
        // A language chosen in the settings window wins over the one saved from the About window.
        var language = Services.AppSettings.Current.Language;
        LocalizationManager.LoadLanguage(language == "System" ? null : language);
    }
}
