/*
 * Holds one editable exclusion rule for the editor: its kind, pattern and enabled flag, plus
 * derived validity and a sample match count that the owning list fills in. Changes to Kind and
 * Pattern also raise notifications for IsValid, HasError and SelectedKindOption, so bindings
 * refresh. FromRule and Clone build a fresh row from a stored rule or from another row. ToRule
 * turns the edits back into a stored rule.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Filtering;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtatra.App.ViewModels;

/// <summary>Selectable rule kind.</summary>
public sealed record ExclusionKindOption(ExclusionKind Kind, string Label);

public sealed partial class ExclusionRuleViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedKindOption))]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial ExclusionKind Kind { get; set; } = ExclusionKind.GlobPattern;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string Pattern { get; set; } = "";

    [ObservableProperty]
    public partial bool Enabled { get; set; } = true;

    /// <summary>
    /// How many of the sampled paths this rule excludes: -1 while no valid
    /// rule or samples are available.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMatchCount))]
    [NotifyPropertyChangedFor(nameof(MatchCountLabel))]
    public partial int MatchCount { get; set; } = -1;

    public IReadOnlyList<ExclusionKindOption> KindOptions => OptionDescriptors.ExclusionKinds;

    public ExclusionKindOption SelectedKindOption
    {
        get => OptionDescriptors.ExclusionKinds.FirstOrDefault(o => o.Kind == Kind)!;
        set
        {
            // Null selections and re-selecting the current kind are ignored, so Kind only raises
            // notifications on a real change.
            if (value is not null && value.Kind != Kind)
            {
                Kind = value.Kind;
            }
        }
    }

    /// <summary>Whether the pattern compiles for its kind.</summary>
    public bool IsValid => PathFilter.IsValidPattern(Kind, Pattern);

    /// <summary>The field is filled but its pattern won't compile — shown as an error marker.</summary>
    public bool HasError => !string.IsNullOrWhiteSpace(Pattern) && !IsValid;

    public bool HasMatchCount => MatchCount >= 0;

    /// <summary>
    /// N0 uses the current culture's group separator and no decimals, so 12345 shows as 12,345 in
    /// an English culture; the -1 sentinel gives an empty cell.
    /// </summary>
    public string MatchCountLabel => MatchCount < 0 ? "" : MatchCount.ToString("N0");

    /// <summary>
    /// The pattern is trimmed only here, so whitespace typed around it in the editor is not stored.
    /// </summary>
    public ExclusionRule ToRule() => new(Kind, Pattern.Trim(), Enabled);

    /// <summary>
    /// MatchCount is not copied and starts at -1 until the owning list recomputes it.
    /// </summary>
    public static ExclusionRuleViewModel FromRule(ExclusionRule r) => new()
    {
        Kind = r.Kind,
        Pattern = r.Pattern,
        Enabled = r.Enabled,
    };

    public ExclusionRuleViewModel Clone() => new()
    {
        Kind = Kind,
        Pattern = Pattern,
        Enabled = Enabled,
    };
}
