using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Ixtatra.App.Controls;

/// <summary>
/// Keeps the right end of a <see cref="TextBlock"/> visible: when the full path does not
/// fit, the middle of the path collapses into an ellipsis while the leaf folder and as
/// many leading components as fit stay readable. Width-adaptive, so widening the column
/// lifts the collapse. Recomputes the TextBlock's own <c>Text</c> from the attached full path.
/// </summary>
public static class PathEllipsisBehavior
{
    public static readonly AttachedProperty<string?> FullPathProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, string?>(
            "FullPath", typeof(PathEllipsisBehavior));

    private static readonly AttachedProperty<bool> WiredProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>(
            "Wired", typeof(PathEllipsisBehavior));

    static PathEllipsisBehavior()
    {
        FullPathProperty.Changed.AddClassHandler<TextBlock>((tb, _) => OnFullPathChanged(tb));
    }

    public static string? GetFullPath(TextBlock textBlock) => textBlock.GetValue(FullPathProperty);

    public static void SetFullPath(TextBlock textBlock, string? value) => textBlock.SetValue(FullPathProperty, value);

    private static void OnFullPathChanged(TextBlock tb)
    {
        if (!tb.GetValue(WiredProperty))
        {
            tb.SetValue(WiredProperty, true);
            tb.PropertyChanged += (_, e) =>
            {
                if (e.Property == Visual.BoundsProperty)
                    Recompute(tb);
            };
        }

        Recompute(tb);
    }

    private static void Recompute(TextBlock tb)
    {
        var fullPath = tb.GetValue(FullPathProperty);
        if (string.IsNullOrEmpty(fullPath))
        {
            tb.Text = fullPath;
            return;
        }

        // Width of the TextBlock minus its own horizontal padding. Zero while the row is
        // still measuring — fall back to the full path rather than lay out a degenerate
        // string.
        var available = tb.Bounds.Width - tb.Padding.Left - tb.Padding.Right;
        tb.Text = available > 0 ? Trim(tb, fullPath, available) : fullPath;
    }

    private static string Trim(TextBlock tb, string fullPath, double maxWidth)
    {
        if (MeasureWidth(tb, fullPath) <= maxWidth)
            return fullPath;

        var components = fullPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (components.Length <= 1)
            return fullPath;

        var leaf = components[^1];
        var leafOnly = "…/" + leaf;
        // Even the leaf won't fit alongside the ellipsis: give up on context and show the
        // bare leaf.
        if (MeasureWidth(tb, leafOnly) > maxWidth)
            return leaf;

        var result = leafOnly;
        for (var keep = 1; keep < components.Length - 1; keep++)
        {
            var candidate = string.Join('/', components.Take(keep)) + "/…/" + leaf;
            if (MeasureWidth(tb, candidate) > maxWidth)
                break;
            result = candidate;
        }

        return result;
    }

    // Measures with the TextBlock's own font so the fit check matches what is rendered.
    private static double MeasureWidth(TextBlock tb, string text)
    {
        var typeface = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight);
        return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, tb.FontSize, null).Width;
    }
}
