/*
 * Holds one target's diff results for display. Populate swaps in a new grid built from the items
 * and optional stats, then builds a localized summary from the grid's four counts. TotalCount is
 * computed from Rows, so Populate raises its change itself.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtatra.App.ViewModels;

public partial class TargetDiffViewModel : ViewModelBase
{
    [ObservableProperty] private System.Guid _targetId;
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private DiffGridViewModel _rows = new(System.Array.Empty<DiffItemViewModel>());

    public int TotalCount => Rows.TotalCount;

    public void Populate(string displayName, IReadOnlyList<DiffItemViewModel> items, bool filterRowVisible, DiffGridStats? stats = null)
    {
        DisplayName = displayName;
        Rows = new DiffGridViewModel(items, stats) { IsFilterRowVisible = filterRowVisible };
        Summary = Localization.Strings.Format("TargetDiff_SummaryFormat",
            Rows.CountToTarget, Rows.CountToSource, Rows.CountRemoval, Rows.CountUnchanged);
        OnPropertyChanged(nameof(TotalCount));
    }

    /// <summary>
    /// Passes the fetched item on to the current grid.
    /// </summary>
    public void NotifyFetched(DiffItemViewModel item) => Rows.NotifyFetched(item);
}
