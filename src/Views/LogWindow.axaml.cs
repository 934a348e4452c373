using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Ixtatra.App.ViewModels;
using Ixtatra.App.Localization;

namespace Ixtatra.App.Views;

/// <summary>
/// Non-modal window showing the full application log. Singleton: at most one
/// instance exists at a time.
/// </summary>
public partial class LogWindow : Window
{
    private static LogWindow? _open;

    public LogWindow()
    {
        InitializeComponent();
        Title = Strings.Get("Log_WindowTitle");
        Closed += (_, _) => _open = null;
    }

    /// <summary>
    /// Show the singleton instance, or bring the existing one to front.
    /// DataContext is borrowed from the owner window.
    /// </summary>
    public static void ShowSingleton(Window owner)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_open is not null)
        {
            _open.Activate();
            return;
        }
        _open = new LogWindow { DataContext = owner.DataContext };
        _open.Show(owner);
    }

    private async void OnCopy(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;
        await clipboard.SetTextAsync(string.Join(Environment.NewLine, vm.LogLines));
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
