using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Ixtatra.App.Services;

/// <summary>The program's windows as the desktop lifetime holds them.</summary>
public static class WindowService
{
    private static IClassicDesktopStyleApplicationLifetime? Desktop =>
        Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    /// <summary>The main window, known from the start through the application's lifetime.</summary>
    public static Window? MainWindow => Desktop?.MainWindow;

    /// <summary>Closes the active window other than the main window (e.g. the settings window).</summary>
    public static void CloseCurrent()
    {
        var windows = Desktop?.Windows.Where(w => w != MainWindow).ToList();
        (windows?.LastOrDefault(w => w.IsActive) ?? windows?.LastOrDefault())?.Close();
    }
}
