/*
 * Avalonia's application object. It loads its XAML, applies the saved theme, and then, for a
 * classic desktop lifetime only, opens the main window with its view model, before the base
 * completes initialization.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Ixtatra.App.Services;
using Ixtatra.App.ViewModels;
using Ixtatra.App.Views;

namespace Ixtatra.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        SettingsWindowViewModel.ApplyTheme(AppSettings.Current.Theme);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
        base.OnFrameworkInitializationCompleted();
    }
}
