/*
 * Backs a grid of diff items: it wraps the item list in a filtered DataGridCollectionView, keeps
 * per-action counts and byte totals, and tracks a file run's progress against the same rows.
 * Counts come either from a supplied stats object or from a scan of the items. Filter edits go
 * through ApplyFilter, which parses the criteria into cached fields and sets _hasActiveFilter
 * before refreshing the view, and Passes reads those cached values for each row. Typed text waits
 * for a debounce timer, while dropdown changes apply at once. A run is expected to go BeginRun,
 * then any number of ApplyRunEvents batches, then EndRun, all on the UI thread, with events
 * matched to rows through the path dictionary.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using System.Text.RegularExpressions;
using System.Linq;
using Avalonia.Collections;
using Ixtatra.Core.Coordination;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels;

public sealed partial class DiffGridViewModel : ViewModelBase
{
    /// <summary>
    /// Pause after the last keystroke before typed filter text is applied.
    /// </summary>
    private static readonly TimeSpan FilterDebounce = TimeSpan.FromMilliseconds(180);
    /// <summary>
    /// When the caller passes a List, the `as` cast keeps that same instance, so the grid and the
    /// caller share one list rather than a copy.
    /// </summary>
    private readonly List<DiffItemViewModel> _items;
    /// <summary>
    /// Maps a relative path to its row so ApplyRunEvents can find items by path; when built here it
    /// compares paths ignoring case.
    /// </summary>
    private readonly Dictionary<string, DiffItemViewModel> _byPath;
    /// <summary>
    /// Restarted by every keystroke, so it only ticks once typing has paused for the full interval.
    /// </summary>
    private readonly DispatcherTimer _debounce;

    /// <summary>
    /// Null when the path op isn't Regex, the text is empty, or the pattern failed to parse.
    /// </summary>
    private Regex? _pathRegex;
    /// <summary>
    /// Thresholds are parsed once per ApplyFilter so Passes doesn't re-parse them for every row; a
    /// null here alongside non-blank text is what HasInvalidFilter reports as a parse failure.
    /// </summary>
    private long? _sourceSizeThreshold;
    private long? _targetSizeThreshold;
    private (DateTime Value, bool DateOnly)? _sourceDateThreshold;
    private (DateTime Value, bool DateOnly)? _targetDateThreshold;

    [ObservableProperty]
    private bool _isFilterRowVisible;

    // The grid follows the last processed row, and run events arrive in processing
    // order—so during a run this is the item being worked on. Cleared at run start
    // so a re-run doesn't re-follow.
    [ObservableProperty] private DiffItemViewModel? _lastProcessed;

    /// <summary>
    /// Filtered through Passes; VisibleCount reads its count after each refresh.
    /// </summary>
    public DataGridCollectionView View { get; }

    public IReadOnlyList<DiffActionFilterOption> ActionFilterOptions => DiffFilters.ActionFilters;

    /// <summary>
    /// Reset to true by BeginRun so every new run starts by following the active row.
    /// </summary>
    [ObservableProperty] private bool _isFollowing = true;
    [ObservableProperty]
    private DiffActionFilterOption _selectedActionFilter = DiffFilters.ActionFilters[0];

    [ObservableProperty]
    private TextFilterOpOption _selectedPathOp = DiffFilters.TextOps[0];

    [ObservableProperty]
    private string _pathFilter = "";

    [ObservableProperty]
    private NumberFilterOpOption _selectedSourceSizeOp = DiffFilters.NumberOps[0];

    [ObservableProperty]
    private string _sourceSizeFilter = "";

    [ObservableProperty]
    private NumberFilterOpOption _selectedTargetSizeOp = DiffFilters.NumberOps[0];

    [ObservableProperty]
    private string _targetSizeFilter = "";

    [ObservableProperty]
    private NumberFilterOpOption _selectedSourceDateOp = DiffFilters.NumberOps[0];

    [ObservableProperty]
    private string _sourceDateFilter = "";

    [ObservableProperty]
    private NumberFilterOpOption _selectedTargetDateOp = DiffFilters.NumberOps[0];

    [ObservableProperty]
    private string _targetDateFilter = "";

    public IReadOnlyList<TextFilterOpOption> TextOps => DiffFilters.TextOps;
    public IReadOnlyList<NumberFilterOpOption> NumberOps => DiffFilters.NumberOps;

    public DiffGridViewModel(IReadOnlyList<DiffItemViewModel> items, DiffGridStats? stats = null)
    {
        _items = items as List<DiffItemViewModel> ?? items.ToList();
        // When stats are supplied, their dictionary is used as is and the loop below that fills it
        // is skipped, so the supplier must already have filled it.
        _byPath = stats?.ByPath ?? new Dictionary<string, DiffItemViewModel>(_items.Count, StringComparer.OrdinalIgnoreCase);
        View = new DataGridCollectionView(_items) { Filter = Passes };

        if (stats is not null)
        {
            // Supplied by the builder, which counted against the whole
            // store—the grid may be seeded by a bounded fetch, so counting items here
            // would be wrong.
            CountToTarget = stats.CountToTarget;
            CountToSource = stats.CountToSource;
            CountRemoval = stats.CountRemoval;
            CountConflict = stats.CountConflict;
            CountExcluded = stats.CountExcluded;
            CountUnchanged = stats.CountUnchanged;
            // Unchanged and excluded rows are left out; this is the denominator shown in
            // RunSummary.
            ActionableCount = CountToTarget + CountToSource + CountRemoval + CountConflict;
            SizeToTarget = stats.SizeToTarget;
            SizeToSource = stats.SizeToSource;
            SizeRemoval = stats.SizeRemoval;
        }
        else
        {
            // For example, items with actions CopyToTarget, UpdateTarget, Delete and Excluded give
            // CountToTarget 2, CountRemoval 1, CountExcluded 1 and ActionableCount 3.
            foreach (var i in _items)
            {
                // A repeated path overwrites the earlier dictionary entry, but both rows are still
                // counted.
                _byPath[i.RelativePath] = i;
                switch (i.Action)
                {
                    case DiffAction.CopyToTarget:
                    case DiffAction.UpdateTarget:
                        CountToTarget++;
                        break;
                    case DiffAction.RestoreToSource:
                        CountToSource++;
                        break;
                    case DiffAction.Delete:
                    case DiffAction.Recycle:
                        CountRemoval++;
                        break;
                    case DiffAction.Conflict:
                        CountConflict++;
                        break;
                    case DiffAction.Excluded:
                        CountExcluded++;
                        break;
                    // Any action not listed above counts as unchanged.
                    default:
                        CountUnchanged++;
                        break;
                }
            }

            ActionableCount = CountToTarget + CountToSource + CountRemoval + CountConflict;

            SizeToTarget = SumSize(a => a is DiffAction.CopyToTarget or DiffAction.UpdateTarget,
                useSource: true);
            SizeToSource = SumSize(a => a == DiffAction.RestoreToSource, useSource: false);
            SizeRemoval = SumSize(a => a is DiffAction.Delete or DiffAction.Recycle, useSource: false);
        }

        // Avalonia's DispatcherTimer ticks on the UI thread, so ApplyFilter can touch the view
        // directly from the handler.
        _debounce = new DispatcherTimer { Interval = FilterDebounce };
        _debounce.Tick += (_, _) =>
        {
            // Stopping first makes the timer one-shot; without it, ApplyFilter would re-run every
            // interval.
            _debounce.Stop();
            ApplyFilter();
        };
        ClearFiltersCommand = new RelayCommand(ClearFilters);
        SetActionFilterCommand = new RelayCommand<object?>(SetActionFilter);
    }

    public int TotalCount => _items.Count;
    public int VisibleCount => View.Count;
    public IReadOnlyList<DiffItemViewModel> AllItems => _items;
    public int CountToTarget { get; private set; }
    public int CountToSource { get; private set; }
    public int CountRemoval { get; private set; }
    public int CountConflict { get; private set; }
    public int CountUnchanged { get; private set; }
    public int CountExcluded { get; private set; }
    public bool HasExcluded => CountExcluded > 0;

    // Formatted byte totals for the toolbar buttons. Sources for the push
    // buckets (a brand-new file has no target bytes), target for restores.
    public string SizeToTarget { get; }
    public string SizeToSource { get; }
    public string SizeRemoval { get; }

    /// <summary>
    /// Sums sizes over the rows whose action satisfies the predicate, taking the preferred side's
    /// size and falling back to the other side when it is negative. Rows with no non-negative size
    /// on either side are counted apart and reported as a suffix. For example, three matching rows
    /// of 1000, 2000 and -1/-1 bytes give "2.9 KB" plus the unknown-count text for 1.
    /// </summary>
    private string SumSize(Func<DiffAction, bool> predicate, bool useSource)
    {
        long total = 0;
        var unknown = 0;
        foreach (var item in _items)
        {
            if (!predicate(item.Action))
            {
                continue;
            }

            var size = useSource ? item.SourceSizeBytes : item.TargetSizeBytes;
            if (size < 0)
            {
                size = useSource ? item.TargetSizeBytes : item.SourceSizeBytes;
            }

            if (size < 0)
            {
                unknown++;
            }
            else
            {
                total += size;
            }
        }

        var text = FormatBytes(total);
        if (unknown > 0)
        {
            text += Ixtatra.App.Localization.Strings.Format("Bucket_UnknownFormat", unknown);
        }

        return text;
    }

    /// <summary>
    /// Uses binary units and the current culture's number format. For example, 1536 gives "1.5 KB"
    /// and 1023 gives "1,023 B"; zero and negative values give "0 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes < 1024) return $"{bytes:N0} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:N1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):N1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):N2} GB";
    }

    public bool HasConflicts => CountConflict > 0;

    public int DoneCount { get; private set; }
    public int FailedCount { get; private set; }
    public int ActionableCount { get; private set; }
    public bool IsRunActive { get; private set; }
    /// <summary>
    /// Stays true after EndRun if anything completed or failed, so the summary remains visible
    /// until the next BeginRun clears the counts.
    /// </summary>
    public bool HasRunProgress => IsRunActive || DoneCount > 0 || FailedCount > 0;

    public string RunSummary => FailedCount > 0
        ? Ixtatra.App.Localization.Strings.Format("RunProgress_WithFailuresFormat", DoneCount, ActionableCount, FailedCount)
        : Ixtatra.App.Localization.Strings.Format("RunProgress_Format", DoneCount, ActionableCount);

    public string FilterSummary => HasActiveFilter
        ? Ixtatra.App.Localization.Strings.Format("Filter_VisibleFormat", VisibleCount, TotalCount)
        : Ixtatra.App.Localization.Strings.Format("Filter_TotalFormat", TotalCount);

    /// <summary>
    /// Choosing a path op alone doesn't count as active, since the path text must be non-empty. A
    /// number op other than Any counts as active even while its text is blank.
    /// </summary>
    public bool HasActiveFilter =>
        SelectedActionFilter.Kind != DiffActionFilter.All
        || !string.IsNullOrEmpty(PathFilter)
        || SelectedSourceSizeOp.Kind != NumberFilterOp.Any
        || SelectedTargetSizeOp.Kind != NumberFilterOp.Any
        || SelectedSourceDateOp.Kind != NumberFilterOp.Any
        || SelectedTargetDateOp.Kind != NumberFilterOp.Any;

    // Mirrors Passes()'s blank-threshold short-circuits, so a help error never lights
    // up while the filter is effectively inert—the two must agree on what the filter is
    // waiting on before it can act.
    public bool HasInvalidFilter =>
        (SelectedPathOp.Kind == TextFilterOp.Regex && !string.IsNullOrEmpty(PathFilter) && _pathRegex is null)
        || IsInvalidThreshold(SelectedSourceSizeOp, SourceSizeFilter, _sourceSizeThreshold)
        || IsInvalidThreshold(SelectedTargetSizeOp, TargetSizeFilter, _targetSizeThreshold)
        || IsInvalidThreshold(SelectedSourceDateOp, SourceDateFilter, _sourceDateThreshold)
        || IsInvalidThreshold(SelectedTargetDateOp, TargetDateFilter, _targetDateThreshold);

    /// <summary>
    /// For example, a non-Any op with text "abc" that parsed to null is invalid, while an Any op or
    /// blank text never is.
    /// </summary>
    private static bool IsInvalidThreshold<T>(NumberFilterOpOption op, string text, T? parsed) where T : struct =>
        op.Kind != NumberFilterOp.Any && !string.IsNullOrWhiteSpace(text) && parsed is null;

    public IRelayCommand ClearFiltersCommand { get; }
    public IRelayCommand<object?> SetActionFilterCommand { get; }

    /// <summary>
    /// Takes either the enum or its name as a string, as a command parameter may supply. Choosing
    /// the kind that is already selected toggles the filter back to All.
    /// </summary>
    private void SetActionFilter(object? parameter)
    {
        var kind = parameter switch
        {
            DiffActionFilter typed => typed,
            string text when Enum.TryParse(text, out DiffActionFilter parsed) => parsed,
            _ => (DiffActionFilter?)null
        };

        if (kind is null)
        {
            return;
        }

        SelectedActionFilter = DiffFilters.ActionFilters.First(o => o.Kind == (SelectedActionFilter.Kind == kind ? DiffActionFilter.All : kind));
    }

    /// <summary>
    /// Each assignment fires its own change handler, which may apply or schedule a filter; the
    /// final ApplyFilter stops any pending tick and refreshes once with everything cleared.
    /// </summary>
    private void ClearFilters()
    {
        SelectedActionFilter = DiffFilters.ActionFilters[0];
        SelectedPathOp = DiffFilters.TextOps[0];
        PathFilter = "";
        SelectedSourceSizeOp = DiffFilters.NumberOps[0];
        SourceSizeFilter = "";
        SelectedTargetSizeOp = DiffFilters.NumberOps[0];
        TargetSizeFilter = "";
        SelectedSourceDateOp = DiffFilters.NumberOps[0];
        SourceDateFilter = "";
        SelectedTargetDateOp = DiffFilters.NumberOps[0];
        TargetDateFilter = "";
        ApplyFilter();
    }

    /// <summary>
    /// Dropdown changes apply at once; only typed text is debounced.
    /// </summary>
    partial void OnSelectedActionFilterChanged(DiffActionFilterOption value)
    {
        ApplyFilter();
    }

    partial void OnSelectedPathOpChanged(TextFilterOpOption value)
    {
        ApplyFilter();
    }

    /// <summary>
    /// Text edits only restart the debounce timer; the filter is applied on its tick.
    /// </summary>
    partial void OnPathFilterChanged(string value)
    {
        ScheduleFilter();
    }

    partial void OnSelectedSourceSizeOpChanged(NumberFilterOpOption value)
    {
        ApplyFilter();
    }

    partial void OnSourceSizeFilterChanged(string value)
    {
        ScheduleFilter();
    }

    partial void OnSelectedTargetSizeOpChanged(NumberFilterOpOption value)
    {
        ApplyFilter();
    }

    partial void OnTargetSizeFilterChanged(string value)
    {
        ScheduleFilter();
    }

    partial void OnSelectedSourceDateOpChanged(NumberFilterOpOption value)
    {
        ApplyFilter();
    }

    partial void OnSourceDateFilterChanged(string value)
    {
        ScheduleFilter();
    }

    partial void OnSelectedTargetDateOpChanged(NumberFilterOpOption value)
    {
        ApplyFilter();
    }

    partial void OnTargetDateFilterChanged(string value)
    {
        ScheduleFilter();
    }

    // Typing parses a regex and re-tests every row per keystroke, which freezes the
    // UI on large lists, so text criteria settle behind a short pause.
    // Dropdowns and clearing stay immediate.
    private void ScheduleFilter()
    {
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// The order matters: the regex, thresholds and _hasActiveFilter must be updated before
    /// View.Refresh, because Passes reads them for every row during the refresh.
    /// </summary>
    internal void ApplyFilter()
    {
        // Stops any pending debounce tick, which would otherwise repeat this same work.
        _debounce.Stop();
        _pathRegex = null;
        // An invalid pattern leaves _pathRegex null, which MatchesPath treats as matching
        // everything and HasInvalidFilter reports as an error.
        if (SelectedPathOp.Kind == TextFilterOp.Regex && !string.IsNullOrEmpty(PathFilter))
        {
            try
            {
                _pathRegex = new Regex(PathFilter, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            catch (ArgumentException)
            {
                // Mid-typing patterns are usually broken until complete; the
                // filter waits for a parseable pattern and the row says why.
            }
        }

        _sourceSizeThreshold = DiffFilters.ParseSize(SourceSizeFilter);
        _targetSizeThreshold = DiffFilters.ParseSize(TargetSizeFilter);
        _sourceDateThreshold = DiffFilters.ParseDate(SourceDateFilter);
        _targetDateThreshold = DiffFilters.ParseDate(TargetDateFilter);
        // Snapshotted here so Passes checks one field instead of evaluating six conditions per
        // row.
        _hasActiveFilter = HasActiveFilter;

        View.Refresh();
        OnPropertyChanged(nameof(VisibleCount));
        // Criteria flipping between active and cleared must refresh the
        // bindings that depend on the filter state.
        OnPropertyChanged(nameof(HasActiveFilter));
        OnPropertyChanged(nameof(HasInvalidFilter));
        OnPropertyChanged(nameof(FilterSummary));
    }

    // Flipped on filter changes so Passes skips re-evaluation when no criteria
    // are set, keeping the View's per-item filter cost near zero.
    private bool _hasActiveFilter;

    /// <summary>Resets the run state left on the rows by a previous run and starts
    /// tracking progress for a new one.</summary>
    public void BeginRun()
    {
        // Throws when called off the UI thread, because the row states and bound counters are
        // changed here.
        Dispatcher.UIThread.VerifyAccess();
        foreach (var item in _items)
        {
            item.ResetRunState();
        }

        DoneCount = 0;
        FailedCount = 0;
        IsRunActive = true;
        // Set through the generated property so the grid is told the followed row was cleared.
        LastProcessed = null;
        IsFollowing = true;
        NotifyRunProgress();
    }

    public void EndRun()
    {
        Dispatcher.UIThread.VerifyAccess();
        IsRunActive = false;
        NotifyRunProgress();
    }

    /// <summary>
    /// Applies a batch in order: events whose path has no row are skipped, each matched row takes
    /// the event's state, Completed and Failed bump their counters, and only the batch's last
    /// InProgress row becomes LastProcessed. For example, events [a InProgress, a Completed, b
    /// InProgress] give DoneCount +1 and LastProcessed b.
    /// </summary>
    public void ApplyRunEvents(IReadOnlyList<FileRunEvent> events)
    {
        Dispatcher.UIThread.VerifyAccess();
        DiffItemViewModel? last = null;
        foreach (var @event in events)
        {
            if (!_byPath.TryGetValue(@event.RelativePath, out var item))
            {
                continue;
            }

            item.RunState = @event.State;
            switch (@event.State)
            {
                case FileRunState.InProgress:
                    last = item;
                    break;
                case FileRunState.Completed:
                    DoneCount++;
                    break;
                case FileRunState.Failed:
                    // The error text is stored only for failures; other states leave RunError as
                    // it was.
                    item.RunError = @event.Error;
                    FailedCount++;
                    break;
            }
        }

        // A batch with no InProgress event leaves the previously followed row in place.
        if (last is not null)
        {
            LastProcessed = last;
        }

        NotifyRunProgress();
    }

    /// <summary>
    /// These are plain properties with private setters, so bindings only see new values when they
    /// are raised here.
    /// </summary>
    private void NotifyRunProgress()
    {
        OnPropertyChanged(nameof(DoneCount));
        OnPropertyChanged(nameof(FailedCount));
        OnPropertyChanged(nameof(IsRunActive));
        OnPropertyChanged(nameof(HasRunProgress));
        OnPropertyChanged(nameof(RunSummary));
    }

    // Refreshes the view so an active filter re-evaluates the just-fetched row.
    public void NotifyFetched(DiffItemViewModel item)
    {
        // Marks the row before refreshing so the filter sees its updated state; VisibleCount and
        // the summary may change as a result.
        item.IsFetched = true;
        View.Refresh();
        OnPropertyChanged(nameof(VisibleCount));
        OnPropertyChanged(nameof(FilterSummary));
    }

    /// <summary>
    /// Rejects a row at the first criterion it fails: action, then path, then source and target
    /// size, then source and target date.
    /// </summary>
    private bool Passes(object? o)
    {
        if (!_hasActiveFilter)
        {
            return true;
        }

        // Objects that aren't diff items are only rejected while a filter is active, since the
        // check above returns true first.
        if (o is not DiffItemViewModel item)
        {
            return false;
        }

        if (!DiffFilters.Matches(SelectedActionFilter.Kind, item.Action))
        {
            return false;
        }

        if (!MatchesPath(item.RelativePath))
        {
            return false;
        }

        // The threshold and its comparison are decided by DiffFilters.Compare using the op kind,
        // the cached parsed value and the row's own value.
        if (!DiffFilters.Compare(SelectedSourceSizeOp.Kind, _sourceSizeThreshold, item.SourceSizeBytes))
        {
            return false;
        }

        if (!DiffFilters.Compare(SelectedTargetSizeOp.Kind, _targetSizeThreshold, item.TargetSizeBytes))
        {
            return false;
        }

        if (!DiffFilters.Compare(SelectedSourceDateOp.Kind, _sourceDateThreshold, item.SourceDateUtc))
        {
            return false;
        }

        if (!DiffFilters.Compare(SelectedTargetDateOp.Kind, _targetDateThreshold, item.TargetDateUtc))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Empty text matches every path whatever the op. The text ops compare ordinally ignoring case,
    /// while Regex uses the pattern compiled in ApplyFilter with IgnoreCase and CultureInvariant.
    /// </summary>
    private bool MatchesPath(string path)
    {
        if (string.IsNullOrEmpty(PathFilter))
        {
            return true;
        }

        return SelectedPathOp.Kind switch
        {
            TextFilterOp.Contains => path.Contains(PathFilter, StringComparison.OrdinalIgnoreCase),
            TextFilterOp.NotContains => !path.Contains(PathFilter, StringComparison.OrdinalIgnoreCase),
            TextFilterOp.StartsWith => path.StartsWith(PathFilter, StringComparison.OrdinalIgnoreCase),
            TextFilterOp.EndsWith => path.EndsWith(PathFilter, StringComparison.OrdinalIgnoreCase),
            TextFilterOp.Exact => path.Equals(PathFilter, StringComparison.OrdinalIgnoreCase),
            TextFilterOp.Regex => _pathRegex is null || _pathRegex.IsMatch(path), // keep rows while mid-edit
            _ => true
        };
    }
}
