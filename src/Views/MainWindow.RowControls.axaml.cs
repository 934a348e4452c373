/*
 * Builds list row controls in code, each taking its text and visibility from bindings to property
 * paths on the row's data context. The summary row uses Latest.IsPresent to choose which of its
 * two secondary lines to show.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Ixtatra.App.Views;

public partial class MainWindow : Window
{
    private static Control BuildSummaryItem()
    {
        var panel = new StackPanel { Spacing = 2d };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var detail = new TextBlock
        {
            FontSize = 11d,
            Foreground = new ImmutableSolidColorBrush(0xFF9CA3AFu),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Latest.Text"));
        // The detail line is shown only while Latest.IsPresent is true.
        detail.Bind(IsVisibleProperty, new Binding("Latest.IsPresent"));
        panel.Children.Add(detail);

        var fallback = new TextBlock
        {
            FontSize = 11d,
            Foreground = new ImmutableSolidColorBrush(0xFF888888u),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        fallback.Bind(TextBlock.TextProperty, new Binding("Placeholder"));
        // The leading ! negates the same path, so the fallback line shows whenever IsPresent is
        // false.
        fallback.Bind(IsVisibleProperty, new Binding("!Latest.IsPresent"));
        panel.Children.Add(fallback);

        return panel;
    }

    private static Control BuildDiffView()
    {
        // Returns a new TargetDiffView on every call and sets no bindings on it.
        return new TargetDiffView();
    }

    private static Control BuildTextItem()
    {
        var text = new TextBlock();
        // Binds DisplayName rather than Title, so items shown with this row need that property.
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return text;
    }
}
