using System;
using Avalonia.Media;
using Ixtatra.App.Localization;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.Scanning;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels;

public sealed partial class DiffItemViewModel : ObservableObject
{
    /// <summary>
    /// True while this row's fetch is in flight — drives the per-row busy indicator.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Set when a fetch succeeded; while set, the fetch button hides.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFetch))]
    public partial bool IsFetched { get; set; }

    /// <summary>The item's state in the current run; Idle between runs.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunning))]
    [NotifyPropertyChangedFor(nameof(StateGlyph))]
    [NotifyPropertyChangedFor(nameof(StateBrush))]
    [NotifyPropertyChangedFor(nameof(StateLabel))]
    [NotifyPropertyChangedFor(nameof(RowOpacity))]
    public partial FileRunState RunState { get; set; } = FileRunState.Idle;

    /// <summary>The failure's text when <see cref="RunState"/> is Failed.</summary>
    [ObservableProperty]
    public partial string? RunError { get; set; }

    public DiffItem Item { get; }
    public string TargetName { get; }

    public string RelativePath { get; }
    public DiffAction Action { get; }
    public string SourceSize { get; }
    public string SourceDate { get; }
    public string TargetSize { get; }
    public string TargetDate { get; }
    public long SourceSizeBytes { get; }
    public long TargetSizeBytes { get; }
    public DateTime SourceDateUtc { get; }
    public DateTime TargetDateUtc { get; }

    // Icon/color/label per action live in DiffActions (one place for the whole UI).
    public string ActionGlyph { get; }
    public string ActionLabel { get; }
    public IBrush ActionBrush { get; }
    public int ActionSortOrder { get; }
    public bool IsRemoval { get; }
    public bool IsRunning => RunState == FileRunState.InProgress;

    /// <summary>The state glyph cell; empty column while the item is idle.</summary>
    public string StateGlyph => RunStates.Info(RunState).Glyph;
    public IBrush StateBrush => RunStates.Info(RunState).Brush;

    /// <summary>Failed rows show the failure text, not the generic label.</summary>
    public string StateLabel => RunState == FileRunState.Failed && !string.IsNullOrEmpty(RunError)
        ? RunError!
        : RunStates.Info(RunState).Label;

    /// <summary>Completed/skipped rows and pending removals are dimmed; failed rows stay fully opaque.</summary>
    public double RowOpacity => RunState switch
    {
        FileRunState.Completed or FileRunState.Skipped => 0.5,
        FileRunState.Failed => 1.0,
        _ => IsRemoval
            ? 0.55
            : 1.0,
    };

    public void ResetRunState()
    {
        RunError = null;
        RunState = FileRunState.Idle;
    }

    /// <summary>
    /// Fetch is meaningful only while the file is still on the target — i.e. a live
    /// <c>RestoreToSource</c> row that has not been fetched yet.
    /// </summary>
    public bool CanFetch => Action == DiffAction.RestoreToSource && !IsFetched;

    /// <summary>Wired by the owning view-model; per-row so the spinner can target it.</summary>
    public IAsyncRelayCommand? FetchCommand { get; internal set; }

    /// <summary>Wired by the owning view-model; backs the cell's right-click exclusion menu.</summary>
    public IRowExclusionMenu? ExclusionMenu { get; internal set; }

    /// <summary>Parent folder of the file within the tree; empty for files at the tree root.</summary>
    public string FolderPath
    {
        get
        {
            int last = RelativePath.LastIndexOf('/');
            return last >= 0 ? RelativePath[..last] : "";
        }
    }

    public bool HasFolder => FolderPath.Length > 0;

    /// <summary>The folder above <see cref="FolderPath"/>; null when there is none below the tree root.</summary>
    public string? ParentFolderPath
    {
        get
        {
            string folder = FolderPath;
            int last = folder.LastIndexOf('/');
            return last >= 0 ? folder[..last] : null;
        }
    }

    public bool HasParentFolder => ParentFolderPath is not null;

    /// <summary>
    /// Extension-based glob ("*.ext") of the file, or null when it has none.
    /// </summary>
    public string? ExtensionGlob
    {
        get
        {
            string name = RelativePath;
            int sep = name.LastIndexOf('/');
            if (sep >= 0)
            {
                name = name[(sep + 1)..];
            }

            int dot = name.LastIndexOf('.');
            return dot > 0 && dot < name.Length - 1 ? "*" + name[dot..] : null;
        }
    }

    public bool HasExtension => ExtensionGlob is not null;

    /// <summary>Header of the context menu's first exclusion item — scopes the rule to the file's folder.</summary>
    public string ExcludeFolderHeader => Strings.Format("Ctx_Exclude_FolderFormat", FolderPath);

    public string ExcludeParentHeader => Strings.Format("Ctx_Exclude_ParentFormat", ParentFolderPath ?? "");

    public string ExcludePatternHeader => Strings.Format("Ctx_Exclude_PatternFormat", ExtensionGlob ?? "");

    public DiffItemViewModel(DiffItem item, string targetName, DiffAction action)
    {
        Item = item;
        TargetName = targetName;

        RelativePath = item.RelativePath;
        Action = action;
        DiffActionInfo actionInfo = DiffActions.Info(action);
        ActionGlyph = actionInfo.Glyph;
        ActionLabel = actionInfo.Label;
        ActionBrush = actionInfo.Brush;
        ActionSortOrder = actionInfo.SortOrder;
        IsRemoval = actionInfo.StrikeThrough;

        SourceSize = FormatSize(item.Source);
        SourceDate = FormatDate(item.Source);
        TargetSize = FormatSize(item.Target);
        TargetDate = FormatDate(item.Target);

        SourceSizeBytes = item.Source?.Size ?? -1;
        TargetSizeBytes = item.Target?.Size ?? -1;
        SourceDateUtc = item.Source?.LastWriteTimeUtc.UtcDateTime ?? DateTime.MinValue;
        TargetDateUtc = item.Target?.LastWriteTimeUtc.UtcDateTime ?? DateTime.MinValue;
    }

    private static string FormatSize(FileEntry? e)
    {
        if (e is null)
        {
            return "—";
        }
        return e.Size < 0 ? "?" : FormatBytes(e.Size);
    }

    private static string FormatDate(FileEntry? e)
    {
        return e is null ? "—" : e.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss");
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes:N0} B";
        }
        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024d:N1} KB";
        }
        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024d * 1024):N1} MB";
        }
        return $"{bytes / (1024d * 1024 * 1024):N2} GB";
    }
}
