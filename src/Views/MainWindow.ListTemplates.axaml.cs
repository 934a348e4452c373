/*
 * Assigns code-built item templates to the main window's lists. Jobs show a trimmed name and path,
 * and the six option combos show a wrapped label and description. Both diff hosts share one
 * template that builds a new TargetDiffView for each item.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Ixtatra.App.ViewModels;

namespace Ixtatra.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Gives the main window's lists their code-built templates.</summary>
    private void ApplyListTemplates()
    {
        JobList.ItemTemplate = CreateTrimmedDetailTemplate("DisplayName", "SourcePath");
        foreach (var combo in new[] { ComparisonCombo, ConflictCombo, OnlyOnTargetCombo, EncryptionCombo, SystemTypeCombo, CompressionCombo })
            combo.ItemTemplate = CreateWrappedDetailTemplate("Label", "Description");
        TargetDiffList.ItemTemplate = CreateTargetTemplate("DisplayName");
        BackupTargetList.ItemTemplate = new FuncDataTemplate<TargetDiffViewModel>((_, _) => BuildTextItem());
        var diffTemplate = new FuncDataTemplate<TargetDiffViewModel>((_, _) => BuildDiffView());
        DiffHost.ContentTemplate = diffTemplate;
        BackupDiffHost.ContentTemplate = diffTemplate;
    }
}
