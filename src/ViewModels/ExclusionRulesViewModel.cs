/*
 * Builds an editable working copy of the job and global exclusion rule lists and keeps each row's
 * sample match count current. The constructor clones every incoming rule, so edits touch only the
 * copies until the caller reads the lists back. Track and Remove pair the PropertyChanged
 * subscription with the list add or removal. A Pattern, Kind or Enabled change reruns Recompute,
 * which counts the sample paths that a filter built from that one rule excludes.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Filtering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels;

/// <summary>
/// Working copy of the job and global exclusion rules edited in the exclusion editor window.
/// Edits apply only once the user confirms.
/// </summary>
public sealed class ExclusionRulesViewModel : ObservableObject
{
    private readonly IReadOnlyList<string> _samplePaths;

    public ExclusionRulesViewModel(
        IEnumerable<ExclusionRuleViewModel> jobRules,
        IEnumerable<ExclusionRuleViewModel> globalRules,
        IReadOnlyList<string> samplePaths)
    {
        // The list is kept by reference and read on every recompute; SampleCount and HasSamples
        // raise no change notifications.
        _samplePaths = samplePaths;

        foreach (ExclusionRuleViewModel rule in jobRules)
        {
            Track(JobRules, rule.Clone());
        }
        foreach (ExclusionRuleViewModel rule in globalRules)
        {
            Track(GlobalRules, rule.Clone());
        }

        AddJobRuleCommand = new RelayCommand(() => Track(JobRules, new ExclusionRuleViewModel()));
        AddGlobalRuleCommand = new RelayCommand(() => Track(GlobalRules, new ExclusionRuleViewModel()));
        RemoveJobRuleCommand = new RelayCommand<ExclusionRuleViewModel?>(r => Remove(JobRules, r));
        RemoveGlobalRuleCommand = new RelayCommand<ExclusionRuleViewModel?>(r => Remove(GlobalRules, r));

        // Subscribed after the initial rows are added, so loading raises no count notifications.
        JobRules.CollectionChanged += OnRulesChanged;
        GlobalRules.CollectionChanged += OnRulesChanged;
    }

    public int SampleCount => _samplePaths.Count;
    public bool HasSamples => _samplePaths.Count > 0;
    public bool HasJobRules => JobRules.Count > 0;
    public bool HasGlobalRules => GlobalRules.Count > 0;

    public System.Collections.ObjectModel.ObservableCollection<ExclusionRuleViewModel> JobRules { get; } = [];
    public System.Collections.ObjectModel.ObservableCollection<ExclusionRuleViewModel> GlobalRules { get; } = [];

    public IRelayCommand AddJobRuleCommand { get; }
    public IRelayCommand AddGlobalRuleCommand { get; }
    public IRelayCommand<ExclusionRuleViewModel?> RemoveJobRuleCommand { get; }
    public IRelayCommand<ExclusionRuleViewModel?> RemoveGlobalRuleCommand { get; }

    private void OnRulesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        NotifyCounts();
    }

    /// <summary>Raise the list-state properties bound to the per-section empty messages.</summary>
    private void NotifyCounts()
    {
        OnPropertyChanged(nameof(HasJobRules));
        OnPropertyChanged(nameof(HasGlobalRules));
    }

    /// <summary>Take ownership of <paramref name="rule"/> and keep its match count fresh.</summary>
    private void Track(System.Collections.ObjectModel.ObservableCollection<ExclusionRuleViewModel> list,
        ExclusionRuleViewModel rule)
    {
        // Recompute runs before the add, so a row enters the list with its count already set
        // rather than -1.
        Recompute(rule);
        rule.PropertyChanged += OnRulePropertyChanged;
        list.Add(rule);
    }

    private void Remove(
        System.Collections.ObjectModel.ObservableCollection<ExclusionRuleViewModel> list,
        ExclusionRuleViewModel? rule)
    {
        // A command fired without a row parameter does nothing.
        if (rule is null)
        {
            return;
        }
        // Unsubscribing first stops a discarded row from still triggering Recompute.
        rule.PropertyChanged -= OnRulePropertyChanged;
        list.Remove(rule);
    }

    private void OnRulePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ExclusionRuleViewModel rule)
        {
            return;
        }
        // Only these three properties matter; Recompute itself sets MatchCount, so reacting to
        // every property would re-enter this handler.
        if (e.PropertyName is nameof(ExclusionRuleViewModel.Pattern)
            or nameof(ExclusionRuleViewModel.Kind)
            or nameof(ExclusionRuleViewModel.Enabled))
        {
            Recompute(rule);
        }
    }

    private void Recompute(ExclusionRuleViewModel rule)
    {
        // With no samples or an invalid pattern nothing can be counted, and -1 hides the count
        // through HasMatchCount.
        if (_samplePaths.Count == 0 || !rule.IsValid)
        {
            rule.MatchCount = -1;
            return;
        }
        // The filter holds only this rule and forces it enabled, so a disabled rule still shows
        // what it would match; a glob matching 3 of 10 sample paths yields 3.
        PathFilter filter = PathFilter.Create([new ExclusionRule(rule.Kind, rule.Pattern, true)]);
        int count = 0;
        foreach (string path in _samplePaths)
        {
            if (filter.IsExcluded(path))
            {
                count++;
            }
        }
        rule.MatchCount = count;
    }
}
