/*
 * Opens a modal dialog on the UI thread with a view model as its data context; the returned task
 * completes when the dialog closes, whether the view model requests it or OnClose runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Ixtatra.App.ViewModels;

namespace Ixtatra.App.Views;

public partial class WhatsNewWindow : Window
{
    public WhatsNewWindow() => InitializeComponent();

    /// <summary>Shows the modal, wires close, awaits user dismissal.</summary>
    public static Task ShowAsync(Window owner, WhatsNewViewModel? vm = null)
        => Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var viewModel = vm ?? new WhatsNewViewModel();

            var dialog = new WhatsNewWindow { DataContext = viewModel };

            // This lets the view model close this dialog; a reused view model loses any earlier
            // dialog's callback.
            viewModel.RequestClose = () => dialog.Close();

            await dialog.ShowDialog(owner);
        });

    /// <summary>
    /// Closes the window directly, without going through the view model's RequestClose.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
