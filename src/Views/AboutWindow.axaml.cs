/*
 * Opens a modal About dialog with a localized title, sharing the owner's data context and running
 * on the UI thread so any thread can call it.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Ixtatra.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        Title = Localization.Strings.Get("About_WindowTitle");
    }

    public static Task ShowAsync(Window owner)
        => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Copying the owner's DataContext lets the dialog's bindings read the owner's view
            // model.
            var dlg = new AboutWindow { DataContext = owner.DataContext };
            await dlg.ShowDialog(owner);
        });

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Close();
}
