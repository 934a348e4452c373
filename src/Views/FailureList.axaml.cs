/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Data;
using Ixtatra.App.Localization;
using Ixtatra.App.ViewModels;
namespace Ixtatra.App.Views;

public partial class FailureList : UserControl
{
    public FailureList()
    {
        // Builds the controls from the paired XAML; named elements exist only after this.
        InitializeComponent();
    }
}
