/*
 * Shows a modal dialog bound to an exclusion-rules view model and reports whether the user
 * confirmed it. ShowAsync opens it on the UI thread and returns Accepted, which the OK and Cancel
 * handlers set before closing.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Ixtatra.App.ViewModels;
using Ixtatra.App.Localization;

namespace Ixtatra.App.Views;

public partial class ExclusionRulesWindow : Window
{
    /// <summary>
    /// Stays false unless OK is clicked, so closing the window any other way reports false.
    /// </summary>
    public bool Accepted { get; private set; }

    public ExclusionRulesWindow()
    {
        InitializeComponent();
        Title = Strings.Get("ExclRules_Title");
    }

    public static Task<bool> ShowAsync(Window owner, ExclusionRulesViewModel vm)
    {
        // Running through the UI dispatcher lets callers on other threads open the dialog.
        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var dlg = new ExclusionRulesWindow { DataContext = vm };
            await dlg.ShowDialog(owner);
            return dlg.Accepted;
        });
    }

    private void OnOk(object? s, RoutedEventArgs e)
    {
        Accepted = true;
        Close();
    }

    private void OnCancel(object? s, RoutedEventArgs e)
    {
        Accepted = false;
        Close();
    }
}
