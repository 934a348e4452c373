using Avalonia.Controls;
using Ixtatra.App.Localization;

namespace Ixtatra.App.Views;

/// <summary>The settings window over a <see cref="ViewModels.SettingsWindowViewModel"/>.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        Title = Strings.Get("SettingsWindow_Title");
    }
}
