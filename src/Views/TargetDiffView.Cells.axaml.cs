/*
 * Builds the cell controls for the diff grid's columns and the item templates of its filter
 * drop-downs. Each builder returns a new control whose text, opacity, visibility and classes bind
 * by path to the row's DiffItemViewModel, so the grid can create one for every realized cell.
 * Several reuse the shared number, content and marker builders, and the path, size, date and
 * action label cells all bind opacity to RowOpacity. The 'removal' class set here picks up the
 * strikethrough style that InitializeComponent registers for TextBlocks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Ixtatra.App.Controls;
using Ixtatra.App.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.Views
{
    /// <summary>One target's diff grid, built in code.</summary>
    public partial class TargetDiffView : UserControl
    {
        // The cells of the grid; the row's data context is a DiffItemViewModel.
        private static Control BuildStateCell() => BuildMarkerCell("StateGlyph", "StateBrush", "StateLabel");

        /// <summary>Per-row fetch button; a spinner stands in for its glyph while the row's fetch runs.</summary>
        private static Control BuildFetchCell()
        {
            var glyph = new TextBlock
            {
                FontFamily = MainWindow.IconFontFamily,
                Text = "\uE777",
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The '!' prefix negates IsBusy, so the glyph hides exactly while the spinner below is
            // shown; the button itself stays, governed only by CanFetch.
            glyph.Bind(IsVisibleProperty, new Binding("!IsBusy"));
            var button = new Button
            {
                Padding = new Thickness(3),
                MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Content = glyph
            };
            button.Bind(Button.CommandProperty, new Binding("FetchCommand"));
            button.Bind(IsVisibleProperty, new Binding("CanFetch"));
            Localize(button, ToolTip.TipProperty, "Fetch_Single_Tooltip");

            var spinner = new BusySpinner();
            spinner.Bind(IsVisibleProperty, new Binding("IsBusy"));

            // A plain Panel overlays its children in the same space, so the spinner sits where the
            // glyph was instead of beside the button.
            var panel = new Panel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(button);
            panel.Children.Add(spinner);
            return panel;
        }

        private static Control BuildPathCell()
        {
            var cell = new TextBlock
            {
                FontSize = 11d,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(8d, 0d, 8d, 0d)
            };
            // No Text is bound here; the full path goes to PathEllipsisBehavior's attached
            // property, and the tooltip carries the same path in full.
            cell.Bind(PathEllipsisBehavior.FullPathProperty, new Binding("RelativePath"));
            cell.Bind(ToolTip.TipProperty, new Binding("RelativePath"));
            cell.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));
            cell.BindClass("removal", new Binding("IsRemoval"), null!);
            return cell;
        }

        private static Control BuildSourceSizeCell() => BuildNumberCell("SourceSize", "RowOpacity");
        private static Control BuildSourceDateCell() => BuildContentCell("SourceDate", "RowOpacity");
        private static Control BuildTargetSizeCell() => BuildNumberCell("TargetSize", "RowOpacity");
        private static Control BuildTargetDateCell() => BuildContentCell("TargetDate", "RowOpacity");

        private static Control BuildActionCell()
        {
            var label = BuildContentCell("ActionLabel", "RowOpacity");
            // Only the label is struck through for removals; the marker beside it keeps its own
            // colour and tooltip.
            label.BindClass("removal", new Binding("IsRemoval"), null!);
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4d, 0d, 0d, 0d) };
            panel.Children.Add(BuildMarkerCell("ActionGlyph", "ActionBrush", "ActionLabel"));
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// The three option types all show their Label the same way; each has its own builder
        /// because each header's drop-down template is typed to a different option class.
        /// </summary>
        private static Control BuildTextOpItem() => BuildTextCell("Label");
        private static Control BuildNumberOpItem() => BuildTextCell("Label");
        private static Control BuildActionOpItem() => BuildTextCell("Label");
    }
}
