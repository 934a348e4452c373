/*
 * Asks the user to confirm deleting or recycling files: ShowAsync moves onto the UI thread,
 * ShowCoreAsync fills a modal window with a count prompt and up to eight sample paths, and the
 * button handlers set Confirmed, which becomes the result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Ixtatra.App.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixtatra.App.Views;

public partial class DeleteConfirmDialog : Window
{
    /// <summary>
    /// Stays false unless the confirm button is pressed, so closing the window any other way yields
    /// false.
    /// </summary>
    public bool Confirmed { get; private set; }

    public DeleteConfirmDialog()
    {
        InitializeComponent();
        Title = Strings.Get("DeleteConfirm_Title");
    }

    /// <summary>
    /// Runs the dialog setup on the UI thread so callers on any thread can await it.
    /// </summary>
    public static Task<bool> ShowAsync(Window? owner, IReadOnlyList<string> samplePaths, int totalCount, bool recycleMode)
        => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () => await ShowCoreAsync(owner, samplePaths, totalCount, recycleMode));

    private static async Task<bool> ShowCoreAsync(Window? owner, IReadOnlyList<string> samplePaths, int totalCount, bool recycleMode)
    {
        var dlg = new DeleteConfirmDialog();
        string fmt = recycleMode ? "DeleteConfirm_PromptRecycleFormat" : "DeleteConfirm_PromptFormat";
        dlg.PromptText.Text = Strings.Format(fmt, totalCount);

        // Show first 8 as a sample.
        int take = Math.Min(samplePaths.Count, 8);
        dlg.SampleList.ItemsSource = samplePaths.Take(take).ToList();

        if (samplePaths.Count > take)
        {
            // Counts from totalCount, not the sample list; with 30 files and 8 shown, this reports
            // 22 more.
            dlg.MoreText.Text = Strings.Format("DeleteConfirm_MoreFormat", totalCount - take);
            dlg.MoreText.IsVisible = true;
        }

        if (recycleMode)
            dlg.ConfirmButton.Content = Strings.Get("DeleteConfirm_BtnConfirmRecycle");

        // Completes only once the window closes, whether through a button handler or otherwise.
        await dlg.ShowDialog(owner);
        return dlg.Confirmed;
    }

    private void OnCancel(object? s, RoutedEventArgs e) { Confirmed = false; Close(); }
    private void OnConfirm(object? s, RoutedEventArgs e) { Confirmed = true; Close(); }
}
