/*
 * Each static method builds a fresh dialog, configures it for unlocking or for setup, awaits
 * ShowDialog and then returns Result, so a null answer means the user cancelled or closed the
 * window. The mode is held only in ConfirmPanel.IsVisible, which OnOk reads to decide whether the
 * repeat and length checks apply.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Ixtatra.App.Localization;

namespace Ixtatra.App.Views;

/// <summary>
/// Window for entering the password of an encrypted backup.
/// </summary>
public partial class PasswordPromptWindow : Window
{
    /// <summary>
    /// Stays null unless OnOk accepts a password, so closing the window by any other means also
    /// yields null.
    /// </summary>
    public string? Result { get; private set; }

    public PasswordPromptWindow()
    {
        InitializeComponent();
        Title = Strings.Get("Pw_DefaultUnlockTitle");
    }

    public static async Task<string?> ShowUnlockAsync(Window owner, string? subject = null)
    {
        var w = new PasswordPromptWindow();
        w.TitleText.Text = subject ?? Strings.Get("Pw_DefaultUnlockTitle");
        w.DescText.Text = Strings.Get("Pw_UnlockDescription");
        // Hiding the repeat panel is what makes OnOk skip the match and length checks in unlock
        // mode.
        w.ConfirmPanel.IsVisible = false;
        w.OkButton.Content = Strings.Get("Pw_BtnUnlock");
        await w.ShowDialog(owner);
        return w.Result;
    }

    public static async Task<string?> ShowSetupAsync(Window owner)
    {
        var w = new PasswordPromptWindow();
        w.TitleText.Text = Strings.Get("Pw_TitleSetup");
        w.DescText.Text = Strings.Get("Pw_SetupDescription");
        w.OkButton.Content = Strings.Get("Pw_BtnSet");
        await w.ShowDialog(owner);
        return w.Result;
    }

    private void OnAnyKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter goes through the same validation as the OK button, so an invalid entry leaves the
        // dialog open with an error.
        if (e.Key == Key.Enter) OnOk(this, new RoutedEventArgs());
        else if (e.Key == Key.Escape) OnCancel(this, new RoutedEventArgs());
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        var pw1 = Pw1.Text ?? "";
        if (string.IsNullOrEmpty(pw1))
        {
            ShowError(Strings.Get("Pw_ErrorEmpty"));
            return;
        }
        if (ConfirmPanel.IsVisible)
        {
            var pw2 = Pw2.Text ?? "";
            if (pw1 != pw2)
            {
                ShowError(Strings.Get("Pw_ErrorMismatch2"));
                return;
            }
            // The length is checked only after the match, so "abc" against "abd" shows the
            // mismatch message rather than the too-short one.
            if (pw1.Length < 8)
            {
                ShowError(Strings.Get("Pw_ErrorTooShort2"));
                return;
            }
        }

        Result = pw1;
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Result = null;
        Close();
    }

    private void ShowError(string text)
    {
        // Once shown, the error stays visible, because nothing hides it again; a later failure
        // only replaces its text.
        ErrorText.Text = text;
        ErrorText.IsVisible = true;
    }
}
