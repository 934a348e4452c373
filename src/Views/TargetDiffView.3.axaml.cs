using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Ixtatra.App.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.Views
{
    /// <summary>View backing TargetDiffView.axaml</summary>
    public partial class TargetDiffView : UserControl
    {
    }
}
