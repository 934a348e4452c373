/*
 * Avalonia user control whose constructor just loads its paired markup.
 */
using Avalonia.Controls;

namespace Ixtatra.App.Views;

public partial class BusySpinner : UserControl
{
    public BusySpinner()
    {
        // Builds the control's content from its AXAML; without it, nothing renders.
        InitializeComponent();
    }
}
