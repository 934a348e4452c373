/*
 * Static builders that each create a new TextBlock for a table cell. Each builder binds the cell's text, and sometimes its opacity,
 * colour or tooltip, to property paths on the row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Ixtatra.App.Views;

public partial class TargetDiffView : UserControl
{
    /// <summary>
    /// Right-aligns the number and leaves 8 units of right padding so the digits stay clear of the
    /// next column.
    /// </summary>
    private static Control BuildNumberCell(string textPath, string opacityPath)
    {
        var cell = new TextBlock
        {
            FontSize = 11d,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0d, 0d, 8d, 0d)
        };
        cell.Bind(TextBlock.TextProperty, new Binding(textPath));
        // The opacity comes from the row's data, so the view model can dim a row by lowering this
        // value.
        cell.Bind(Visual.OpacityProperty, new Binding(opacityPath));
        return cell;
    }

    /// <summary>
    /// Sets no font size or alignment, so the cell keeps the default styling.
    /// </summary>
    private static Control BuildTextCell(string textPath)
    {
        var cell = new TextBlock();
        cell.Bind(TextBlock.TextProperty, new Binding(textPath));
        return cell;
    }

    private static Control BuildContentCell(string textPath, string opacityPath)
    {
        var cell = new TextBlock
        {
            FontSize = 11d,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6d, 0d, 6d, 0d)
        };
        cell.Bind(TextBlock.TextProperty, new Binding(textPath));
        cell.Bind(Visual.OpacityProperty, new Binding(opacityPath));
        return cell;
    }

    private static Control BuildMarkerCell(string textPath, string foregroundPath, string toolTipPath)
    {
        var cell = new TextBlock
        {
            FontSize = 11d,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        cell.Bind(TextBlock.TextProperty, new Binding(textPath));
        cell.Bind(TextBlock.ForegroundProperty, new Binding(foregroundPath));
        // The text, colour and tooltip each bind to a separate path, so the tooltip can describe
        // the change that the coloured symbol marks.
        cell.Bind(ToolTip.TipProperty, new Binding(toolTipPath));
        return cell;
    }
}
