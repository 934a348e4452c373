/*
 * Builds the data templates for the main window's lists in code. Each template creates a fresh
 * control tree per item, with text bound by reflection to a property path on that item. The two
 * detail templates share a semi-bold title over an 11-point grey detail line and differ only in
 * trimming versus wrapping. The target template adds a context menu whose repair command is found
 * on the enclosing window's DataContext and receives the item itself.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Ixtatra.App.Localization;

namespace Ixtatra.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Icon font used by glyph buttons.</summary>
    internal static readonly FontFamily IconFontFamily = new("Segoe Fluent Icons,Segoe MDL2 Assets");

    /// <summary>Semi-bold title over a small grey detail line that is trimmed.</summary>
    internal static IDataTemplate CreateTrimmedDetailTemplate(string titlePath, string detailPath) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var detail = CreateBoundText(detailPath);
            detail.FontSize = 11d;
            detail.Foreground = new ImmutableSolidColorBrush(0xFF888888);
            detail.TextTrimming = TextTrimming.CharacterEllipsis;

            var panel = new StackPanel();
            panel.Children.Add(CreateTitle(titlePath));
            panel.Children.Add(detail);
            return panel;
        });

    /// <summary>Semi-bold title over a small grey detail line that wraps.</summary>
    internal static IDataTemplate CreateWrappedDetailTemplate(string titlePath, string detailPath) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var detail = CreateBoundText(detailPath);
            detail.Foreground = new ImmutableSolidColorBrush(0xFF888888);
            detail.FontSize = 11d;
            detail.TextWrapping = TextWrapping.Wrap;

            var panel = new StackPanel { Spacing = 2d };
            panel.Children.Add(CreateTitle(titlePath));
            panel.Children.Add(detail);
            return panel;
        });

    /// <summary>Trimmed target name with a context menu to repair the target's manifest.</summary>
    internal static IDataTemplate CreateTargetTemplate(string textPath) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = CreateBoundText(textPath);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            // A fully transparent background, unlike none, makes the whole text area hit-testable,
            // so right-clicking the blank space beside a short name still opens the menu.
            text.Background = Brushes.Transparent;

            var repairItem = new MenuItem();
            // ProvideValue may return either a binding that follows language changes or a plain
            // value, so both cases are handled.
            var header = new LocalizeExtension("Target_RepairManifestThisTarget").ProvideValue(null!);
            if (header is BindingBase headerBinding)
                repairItem.Bind(MenuItem.HeaderProperty, headerBinding);
            else
                repairItem.Header = header;
            // The context menu is not in the item's visual tree, so the command is found by
            // walking the logical tree up to the Window and reading its DataContext.
            repairItem.Bind(MenuItem.CommandProperty, new ReflectionBinding("DataContext.RepairTargetCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window),
                    Tree = TreeType.Logical,
                },
            });
            // A binding with no path passes the item's DataContext, the target object itself, as
            // the command parameter.
            repairItem.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());

            text.ContextMenu = new ContextMenu { Items = { repairItem } };
            return text;
        });

    private static TextBlock CreateTitle(string path)
    {
        var title = CreateBoundText(path);
        title.FontWeight = FontWeight.SemiBold;
        return title;
    }

    private static TextBlock CreateBoundText(string path)
    {
        var text = new TextBlock();
        // ReflectionBinding resolves the path at runtime, so these templates accept any item type,
        // and a wrong path shows up only as a binding error.
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return text;
    }
}
