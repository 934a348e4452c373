/*
 * Builds the diff view's whole control tree in code: class styles, a toolbar of action filter
 * chips, filter status and run progress, then a read-only DataGrid of eight template columns whose
 * headers stack a localized title over a filter control. View-level bindings go through
 * DiffBinding, which prefixes 'Rows.' so they resolve on the Rows object of the view's
 * DataContext. Cell templates and the row context menu bind to each row's item. Text from
 * localization keys goes through Localize, which binds when the extension yields a binding and
 * sets the value otherwise.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Ixtatra.App.Controls;
using Ixtatra.App.Localization;
using Ixtatra.App.ViewModels;

namespace Ixtatra.App.Views;

public partial class TargetDiffView : UserControl
{
    /// <summary>
    /// Shared immutable brushes, reused by every muted label and by both toolbar dividers.
    /// </summary>
    private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFF9CA3AF);
    private static readonly IBrush DividerBrush = new ImmutableSolidColorBrush(0x33FFFFFF);

    /// <summary>
    /// Assigned once in InitializeComponent and also registered there under the name 'Grid', so
    /// name lookups and this field reach the same DataGrid.
    /// </summary>
    internal DataGrid Grid = null!;

    /// <summary>
    /// Styles are added before content: 'removal' strikes text through, 'active' highlights the
    /// chip of the current action filter, and every DataGridRow gets the menu from
    /// CreateRowContextMenu through a style setter. Sortable columns name a SortMemberPath separate
    /// from what the cell shows, so the source size column sorts by SourceSizeBytes while
    /// displaying SourceSize. The name scope is attached and completed only after the grid is
    /// registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Resources["IconFont"] = MainWindow.IconFontFamily;

        var removalStyle = new Style(x => x.OfType<TextBlock>().Class("removal"));
        removalStyle.Add(new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough));
        Styles.Add(removalStyle);

        var activeStyle = new Style(x => x.OfType<Button>().Class("active"));
        activeStyle.Add(new Setter(Button.BackgroundProperty, new ImmutableSolidColorBrush(0x333B82F6)));
        activeStyle.Add(new Setter(Button.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF3B82F6)));
        activeStyle.Add(new Setter(Button.BorderThicknessProperty, new Thickness(1)));
        Styles.Add(activeStyle);

        var rowStyle = new Style(x => x.OfType<DataGridRow>());
        rowStyle.Add(new Setter(ContextMenuProperty, CreateRowContextMenu()));
        Styles.Add(rowStyle);

        var root = new DockPanel();
        Content = root;

        root.Children.Add(CreateToolbar());

        Grid = new DataGrid
        {
            Name = "Grid",
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            FontSize = 11,
            RowHeight = 21
        };
        nameScope.Register("Grid", Grid);
        Grid.Bind(DataGrid.ItemsSourceProperty, DiffBinding("View"));

        Grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(30),
            CanUserResize = false,
            CanUserSort = false,
            CellTemplate = new FuncDataTemplate<DiffItemViewModel>((_, _) => BuildStateCell())
        });

        Grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(34),
            CanUserResize = false,
            CanUserSort = false,
            CellTemplate = new FuncDataTemplate<DiffItemViewModel>((_, _) => BuildFetchCell())
        });

        Grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            MinWidth = 220,
            SortMemberPath = "RelativePath",
            CanUserSort = true,
            CanUserResize = true,
            Header = CreateColumnHeader("Diff_Header_Path",
                CreateFilterRow("TextOps", "SelectedPathOp", 104, new Thickness(5, 2),
                    new FuncDataTemplate<TextFilterOpOption>((_, _) => BuildTextOpItem()),
                    "PathFilter", "Filter_PathPlaceholder")),
            CellTemplate = new FuncDataTemplate<DiffItemViewModel>((_, _) => BuildPathCell())
        });

        Grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(138),
            SortMemberPath = "SourceSizeBytes",
            CanUserSort = true,
            CanUserResize = true,
            Header = CreateColumnHeader("Diff_Header_SrcSize",
                CreateFilterRow("NumberOps", "SelectedSourceSizeOp", 54, new Thickness(4, 2),
                    new FuncDataTemplate<NumberFilterOpOption>((_, _) => BuildNumberOpItem()),
                    "SourceSizeFilter", "Filter_SizePlaceholder")),
            CellTemplate = new FuncDataTemplate<DiffItemViewModel>((_, _) => BuildSourceSizeCell())
        });

        Grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(172),
            SortMemberPath = "SourceDateUtc",
            CanUserSort = true,
            CanUserResize = true,
            Header = CreateColumnHeader("Diff_Header_SrcDate",
                CreateFilterRow("NumberOps", "SelectedSourceDateOp", 54, new Thickness(4, 2),
                    new FuncDataTemplate<NumberFilterOpOption>((_, _) => BuildNumberOpItem()),
                    "SourceDateFilter", "Filter_DatePlaceholder")),
            CellTemplate = new FuncDataTemplate<DiffItemViewModel>((_, _) => BuildSourceDateCell())
        });

        var actionFilter = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 11,
            Padding = new Thickness(6, 2),
            MinHeight = 24,
            ItemTemplate = new FuncDataTemplate<DiffActionFilterOption>((_, _) => BuildActionOpItem())
        };
        actionFilter.Bind(IsVisibleProperty, DiffBinding("IsFilterRowVisible"));
        actionFilter.Bind(ComboBox.ItemsSourceProperty, DiffBinding("ActionFilterOptions"));
        actionFilter.Bind(ComboBox.SelectedItemProperty, DiffBinding("SelectedActionFilter"));

        Grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(112),
            SortMemberPath = "ActionSortOrder",
            CanUserSort = true,
            Header = CreateColumnHeader("Diff_Header_Action", actionFilter),
            CellTemplate = new FuncDataTemplate<DiffItemViewModel>((_, _) => BuildActionCell())
        });

        Grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(138),
            SortMemberPath = "TargetSizeBytes",
            CanUserSort = true,
            CanUserResize = true,
            Header = CreateColumnHeader("Diff_Header_TgtSize",
                CreateFilterRow("NumberOps", "SelectedTargetSizeOp", 54, new Thickness(4, 2),
                    new FuncDataTemplate<NumberFilterOpOption>((_, _) => BuildNumberOpItem()),
                    "TargetSizeFilter", "Filter_SizePlaceholder")),
            CellTemplate = new FuncDataTemplate<DiffItemViewModel>((_, _) => BuildTargetSizeCell())
        });

        Grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(172),
            SortMemberPath = "TargetDateUtc",
            CanUserSort = true,
            CanUserResize = true,
            Header = CreateColumnHeader("Diff_Header_TgtDate",
                CreateFilterRow("NumberOps", "SelectedTargetDateOp", 54, new Thickness(4, 2),
                    new FuncDataTemplate<NumberFilterOpOption>((_, _) => BuildNumberOpItem()),
                    "TargetDateFilter", "Filter_DatePlaceholder")),
            CellTemplate = new FuncDataTemplate<DiffItemViewModel>((_, _) => BuildTargetDateCell())
        });

        root.Children.Add(Grid);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Because the menu is applied through the row style, its bindings resolve against the row's
    /// item: commands are read from that item's ExclusionMenu, and a binding with no path passes
    /// the item itself as the command parameter. The editor entry takes no parameter.
    /// </summary>
    private ContextMenu CreateRowContextMenu()
    {
        var menu = new ContextMenu();

        var excludeFile = new MenuItem();
        Localize(excludeFile, MenuItem.HeaderProperty, "Ctx_Exclude_File");
        excludeFile.Bind(MenuItem.CommandProperty, new ReflectionBinding("ExclusionMenu.ExcludeFileCommand"));
        excludeFile.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
        menu.Items.Add(excludeFile);

        // Unlike the file entry, these three hide when the row item reports no folder, no parent
        // folder or no extension.
        menu.Items.Add(CreateExclusionItem("ExcludeFolderHeader", "HasFolder", "ExclusionMenu.ExcludeFolderCommand"));
        menu.Items.Add(CreateExclusionItem("ExcludeParentHeader", "HasParentFolder", "ExclusionMenu.ExcludeParentFolderCommand"));
        menu.Items.Add(CreateExclusionItem("ExcludePatternHeader", "HasExtension", "ExclusionMenu.ExcludePatternCommand"));

        menu.Items.Add(new Separator());

        var editExclusions = new MenuItem();
        Localize(editExclusions, MenuItem.HeaderProperty, "Ctx_Exclude_Edit");
        editExclusions.Bind(MenuItem.CommandProperty, new ReflectionBinding("ExclusionMenu.OpenExclusionEditorCommand"));
        menu.Items.Add(editExclusions);

        return menu;
    }

    /// <summary>
    /// The header text comes from the row item rather than from a localization key, and visibility,
    /// command and parameter all bind to that same item.
    /// </summary>
    private static MenuItem CreateExclusionItem(string headerPath, string visiblePath, string commandPath)
    {
        var item = new MenuItem();
        item.Bind(MenuItem.HeaderProperty, new ReflectionBinding(headerPath));
        item.Bind(IsVisibleProperty, new ReflectionBinding(visiblePath));
        item.Bind(MenuItem.CommandProperty, new ReflectionBinding(commandPath));
        item.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
        return item;
    }

    /// <summary>
    /// Docked to the top of the view's DockPanel. Chips come first, then a divider, the clear
    /// button (shown only while HasActiveFilter), the filter summary and an invalid-filter warning,
    /// then a second divider, the follow switch and the run summary, which appear only while a run
    /// is active or has progress.
    /// </summary>
    private StackPanel CreateToolbar()
    {
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 6)
        };
        DockPanel.SetDock(toolbar, Dock.Top);

        // Only the Conflict and Excluded chips hide when they have nothing to show, and only the
        // first three carry a size next to their count.
        toolbar.Children.Add(CreateFilterChip("ToTarget", "Chip_ToTarget_Tooltip", DiffActionFilter.ToTarget,
            "→", 0xFF22C55E, "CountToTarget", "SizeToTarget", null));
        toolbar.Children.Add(CreateFilterChip("ToSource", "Chip_ToSource_Tooltip", DiffActionFilter.ToSource,
            "←", 0xFF38BDF8, "CountToSource", "SizeToSource", null));
        toolbar.Children.Add(CreateFilterChip("Removal", "Chip_Removal_Tooltip", DiffActionFilter.Removal,
            "✕", 0xFFEF4444, "CountRemoval", "SizeRemoval", null));
        toolbar.Children.Add(CreateFilterChip("Conflict", "Chip_Conflict_Tooltip", DiffActionFilter.Conflict,
            "⚠", 0xFFF59E0B, "CountConflict", null, "HasConflicts"));
        toolbar.Children.Add(CreateFilterChip("Unchanged", "Chip_Unchanged_Tooltip", DiffActionFilter.Unchanged,
            "=", 0xFF9CA3AF, "CountUnchanged", null, null));
        toolbar.Children.Add(CreateFilterChip("Excluded", "Chip_Excluded_Tooltip", DiffActionFilter.Excluded,
            "⊘", 0xFF9CA3AF, "CountExcluded", null, "HasExcluded"));

        toolbar.Children.Add(new Border
        {
            Width = 1,
            Background = DividerBrush,
            Margin = new Thickness(4, 2)
        });

        var clearButton = new Button { Padding = new Thickness(8, 3) };
        Localize(clearButton, ContentControl.ContentProperty, "Filter_Clear");
        Localize(clearButton, ToolTip.TipProperty, "Filter_Clear_Tooltip");
        clearButton.Bind(Button.CommandProperty, DiffBinding("ClearFiltersCommand"));
        clearButton.Bind(IsVisibleProperty, DiffBinding("HasActiveFilter"));
        toolbar.Children.Add(clearButton);

        var summary = CreateMutedText();
        summary.Bind(TextBlock.TextProperty, DiffBinding("FilterSummary"));
        toolbar.Children.Add(summary);

        var invalid = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFF87171),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Localize(invalid, TextBlock.TextProperty, "Filter_Invalid");
        invalid.Bind(IsVisibleProperty, DiffBinding("HasInvalidFilter"));
        toolbar.Children.Add(invalid);

        var backupDivider = new Border
        {
            Width = 1,
            Background = DividerBrush,
            Margin = new Thickness(4, 2)
        };
        backupDivider.Bind(IsVisibleProperty, DiffBinding("HasRunProgress"));
        toolbar.Children.Add(backupDivider);

        // Empty on and off content with no minimum width or padding leaves just the switch; its
        // caption is the separate label that follows.
        var follow = new ToggleSwitch
        {
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        follow.Bind(ToggleSwitch.IsCheckedProperty, DiffBinding("IsFollowing"));
        Localize(follow, ToolTip.TipProperty, "Backup_Follow_Tooltip");
        follow.Bind(IsVisibleProperty, DiffBinding("IsRunActive"));
        toolbar.Children.Add(follow);

        var followLabel = CreateMutedText();
        Localize(followLabel, TextBlock.TextProperty, "Backup_Follow");
        followLabel.Bind(IsVisibleProperty, DiffBinding("IsRunActive"));
        toolbar.Children.Add(followLabel);

        var backupStatus = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF93C5FD),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        backupStatus.Bind(TextBlock.TextProperty, DiffBinding("RunSummary"));
        backupStatus.Bind(IsVisibleProperty, DiffBinding("HasRunProgress"));
        toolbar.Children.Add(backupStatus);

        return toolbar;
    }

    /// <summary>
    /// Clicking the chip runs SetActionFilterCommand with the string parameter, such as 'Removal'.
    /// The 'active' class is on while Rows.SelectedActionFilter.Kind equals this chip's enum value
    /// under ObjectConverters.Equal, so when the selected filter has Kind Removal only the Removal
    /// chip is highlighted. A visibility binding or a size text is added only when its path is
    /// non-null.
    /// </summary>
    private Button CreateFilterChip(string parameter, string tooltipKey, DiffActionFilter filter,
        string glyph, uint glyphColor, string countPath, string? sizePath, string? visiblePath)
    {
        var chip = new Button
        {
            CommandParameter = parameter,
            Padding = new Thickness(9, 3),
            CornerRadius = new CornerRadius(10)
        };
        chip.Bind(Button.CommandProperty, DiffBinding("SetActionFilterCommand"));
        Localize(chip, ToolTip.TipProperty, tooltipKey);
        if (visiblePath != null)
            chip.Bind(IsVisibleProperty, DiffBinding(visiblePath));
        chip.BindClass("active", new ReflectionBinding("Rows.SelectedActionFilter.Kind")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = filter
        }, null);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock
        {
            Text = glyph,
            Foreground = new ImmutableSolidColorBrush(glyphColor),
            FontWeight = FontWeight.Bold,
            FontSize = 11
        });

        var count = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 11 };
        count.Bind(TextBlock.TextProperty, DiffBinding(countPath));
        content.Children.Add(count);

        if (sizePath != null)
        {
            var size = CreateMutedText();
            size.Bind(TextBlock.TextProperty, DiffBinding(sizePath));
            content.Children.Add(size);
        }

        chip.Content = content;
        return chip;
    }

    private static TextBlock CreateMutedText()
    {
        return new TextBlock
        {
            Foreground = MutedBrush,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// The title sits above the filter control, which may be a whole filter row or a bare
    /// drop-down, as for the action column.
    /// </summary>
    private StackPanel CreateColumnHeader(string titleKey, Control filter)
    {
        var header = new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, 0, 2) };

        var title = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        Localize(title, TextBlock.TextProperty, titleKey);
        header.Children.Add(title);
        header.Children.Add(filter);

        return header;
    }

    /// <summary>
    /// The Auto column holds the operator drop-down at the given fixed width, and the text box
    /// fills the star column. The whole row hides when IsFilterRowVisible is false. Grid is
    /// qualified with its namespace because inside this class the simple name refers to the Grid
    /// field.
    /// </summary>
    private Avalonia.Controls.Grid CreateFilterRow(string opsPath, string opPath, double opWidth, Thickness opPadding,
        IDataTemplate opTemplate, string textPath, string placeholderKey)
    {
        var row = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 3
        };
        row.Bind(IsVisibleProperty, DiffBinding("IsFilterRowVisible"));

        var op = new ComboBox();
        op.Bind(ComboBox.ItemsSourceProperty, DiffBinding(opsPath));
        op.Bind(ComboBox.SelectedItemProperty, DiffBinding(opPath));
        op.FontSize = 11;
        op.Padding = opPadding;
        op.MinHeight = 24;
        op.MinWidth = 0;
        op.Width = opWidth;
        op.ItemTemplate = opTemplate;
        row.Children.Add(op);

        var text = new TextBox();
        Avalonia.Controls.Grid.SetColumn(text, 1);
        text.Bind(TextBox.TextProperty, DiffBinding(textPath));
        Localize(text, TextBox.PlaceholderTextProperty, placeholderKey);
        text.FontSize = 11;
        text.MinHeight = 24;
        text.Padding = new Thickness(4, 2);
        row.Children.Add(text);

        return row;
    }

    /// <summary>
    /// For example, DiffBinding("PathFilter") resolves Rows.PathFilter on the view's DataContext.
    /// </summary>
    private static ReflectionBinding DiffBinding(string path) => new("Rows." + path);

    /// <summary>
    /// The extension is evaluated without a service provider; a binding result keeps the text
    /// following language changes, and any other result is set once.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new LocalizeExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
