/*
 * Holds the editable settings of one backup job as observable properties and converts them to and
 * from a BackupProfile through ToProfile and FromProfile, while Clone builds an independent copy
 * with fresh ids. Each enum-valued setting is exposed twice: as the raw value and as a selected
 * option descriptor for the dialog's radio lists. Generated change hooks keep the two in step. The
 * exclusion count properties are not raised automatically, so code that changes Exclusions must
 * then call NotifyExclusionsChanged, as FromProfile and Clone do after filling the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Ixtatra.Core.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtatra.App.ViewModels;

public partial class JobEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Each new instance starts with its own Guid, and FromProfile swaps a stored Guid.Empty for a
    /// fresh one, so a job never ends up with the empty id.
    /// </summary>
    [ObservableProperty] private Guid _id = Guid.NewGuid();
    [ObservableProperty] private string _name = Localization.Strings.Get("Toolbar_NewJob");
    [ObservableProperty] private string _sourcePath = "";

    [ObservableProperty] private ComparisonMode _comparisonMode = ComparisonMode.SizeAndModifiedTime;
    /// <summary>
    /// Seconds are turned into a TimeSpan only in ToProfile, so a value of 2 becomes a two-second
    /// window in ComparisonRule.
    /// </summary>
    [ObservableProperty] private double _mTimeToleranceSeconds = 2;
    [ObservableProperty] private ConflictPolicy _conflictPolicy = ConflictPolicy.SkipConflicts;
    /// <summary>
    /// With no initializer this starts at the enum's zero value.
    /// </summary>
    [ObservableProperty] private OnlyOnTargetPolicy _onlyOnTargetPolicy;
    /// <summary>
    /// Not observable, so bindings are not told of changes. Both conversions clamp it to 0..9, so
    /// 12 is stored as 9 and -1 as 0.
    /// </summary>
    public int LegacyCompressionLevel { get; set; } = 6;

    public ObservableCollection<TargetEditorViewModel> Targets { get; } = new();
    public ObservableCollection<ExclusionRuleViewModel> Exclusions { get; } = new();

    public ComparisonMode[] ComparisonModes { get; } = Enum.GetValues<ComparisonMode>();
    public ConflictPolicy[] ConflictPolicies { get; } = Enum.GetValues<ConflictPolicy>();

    public bool HasExclusions => Exclusions.Count > 0;
    public int ExclusionCount => Exclusions.Count;
    public string ExclusionCountLabel => Localization.Strings.Format("Excl_CountFormat", Exclusions.Count);

    /// <summary>
    /// Exclusions raises CollectionChanged, but nothing here links that to these derived
    /// properties, so this call is what refreshes them after adds or removals.
    /// </summary>
    public void NotifyExclusionsChanged()
    {
        OnPropertyChanged(nameof(HasExclusions));
        OnPropertyChanged(nameof(ExclusionCount));
        OnPropertyChanged(nameof(ExclusionCountLabel));
    }

    /// <summary>
    /// These hooks run only when the generated setter sees a changed value, and they raise the
    /// dependent properties so that DisplayName and the selected radio options refresh.
    /// </summary>
    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(DisplayName));
    partial void OnComparisonModeChanged(ComparisonMode value) => OnPropertyChanged(nameof(SelectedComparisonOption));
    partial void OnConflictPolicyChanged(ConflictPolicy value) => OnPropertyChanged(nameof(SelectedConflictOption));
    partial void OnOnlyOnTargetPolicyChanged(OnlyOnTargetPolicy value) => OnPropertyChanged(nameof(SelectedOnlyOnTargetOption));

    // Localized option descriptors (the radio lists in the job dialog)
    public System.Collections.Generic.IReadOnlyList<ComparisonModeOption> ComparisonOptions { get; } = OptionDescriptors.ComparisonModes;
    public System.Collections.Generic.IReadOnlyList<ConflictPolicyOption> ConflictOptions { get; } = OptionDescriptors.ConflictPolicies;
    public System.Collections.Generic.IReadOnlyList<OnlyOnTargetOption> OnlyOnTargetOptions { get; } = OptionDescriptors.OnlyOnTargetPolicies;

    // Bridges between the enum values and the option descriptors
    public ComparisonModeOption? SelectedComparisonOption
    {
        // The getter returns null when no descriptor has the current Kind. The setter ignores a
        // null selection and a Kind equal to the current value, so clearing a list never
        // overwrites the stored setting.
        get => ComparisonOptions.FirstOrDefault(o => o.Kind == ComparisonMode);
        set { if (value != null && value.Kind != ComparisonMode) ComparisonMode = value.Kind; }
    }
    public ConflictPolicyOption? SelectedConflictOption
    {
        get => ConflictOptions.FirstOrDefault(o => o.Kind == ConflictPolicy);
        set { if (value != null && value.Kind != ConflictPolicy) ConflictPolicy = value.Kind; }
    }
    public OnlyOnTargetOption? SelectedOnlyOnTargetOption
    {
        get => OnlyOnTargetOptions.FirstOrDefault(o => o.Kind == OnlyOnTargetPolicy);
        set { if (value != null && value.Kind != OnlyOnTargetPolicy) OnlyOnTargetPolicy = value.Kind; }
    }
    /// <summary>
    /// A blank or whitespace name shows a localized fallback, but the stored Name stays blank.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Localization.Strings.Get("Status_NoPathSet") : Name;

    /// <summary>
    /// Only one source is modelled, so the profile always gets a one-element Sources array, even
    /// when SourcePath is empty. FailOnEncryptionError is always false here.
    /// </summary>
    public BackupProfile ToProfile() => new(
        Id,
        Name,
        new[] { SourcePath },
        Targets.Select(t => t.ToTargetSpec()).ToList(),
        new ComparisonRule(ComparisonMode, TimeSpan.FromSeconds(MTimeToleranceSeconds)),
        ConflictPolicy,
        FailOnEncryptionError: false,
        CompressionLevel: Math.Clamp(LegacyCompressionLevel, 0, 9),
        OnlyOnTargetPolicy)
    {
        // Exclusions is set in the object initializer, after the constructor has run.
        Exclusions = Exclusions.Select(e => e.ToRule()).ToList(),
    };

    /// <summary>
    /// Only the first source is kept and any further sources are dropped. An empty Sources list
    /// gives an empty SourcePath.
    /// </summary>
    public static JobEditorViewModel FromProfile(BackupProfile p)
    {
        var vm = new JobEditorViewModel
        {
            Id = p.Id == Guid.Empty ? Guid.NewGuid() : p.Id,
            Name = p.Name,
            SourcePath = p.Sources.FirstOrDefault() ?? "",
            ComparisonMode = p.Comparison.Mode,
            MTimeToleranceSeconds = p.Comparison.MTimeTolerance.TotalSeconds,
            ConflictPolicy = p.Conflict,
            OnlyOnTargetPolicy = p.OnlyOnTarget,
            LegacyCompressionLevel = Math.Clamp(p.CompressionLevel, 0, 9),
        };
        // Each target receives the already clamped level, because the initializer above ran first.
        foreach (var t in p.Targets) vm.Targets.Add(TargetEditorViewModel.FromTargetSpec(t, vm.LegacyCompressionLevel));
        foreach (var e in p.Exclusions) vm.Exclusions.Add(ExclusionRuleViewModel.FromRule(e));
        vm.NotifyExclusionsChanged();
        return vm;
    }

    /// <summary>
    /// Copies the current field values under a new Id and a given name, so the clone and the
    /// original never share an identity.
    /// </summary>
    public JobEditorViewModel Clone(string newName)
    {
        var vm = new JobEditorViewModel
        {
            Id = Guid.NewGuid(),   // new GUID — so the clone has its own backupset identity
            Name = newName,
            SourcePath = SourcePath,
            ComparisonMode = ComparisonMode,
            MTimeToleranceSeconds = MTimeToleranceSeconds,
            ConflictPolicy = ConflictPolicy,
            OnlyOnTargetPolicy = OnlyOnTargetPolicy,
            LegacyCompressionLevel = LegacyCompressionLevel,
        };
        // The targets are rebuilt field by field with new ids, so any target setting not listed
        // here keeps its default in the copy. RememberPassword is copied while Password is blank.
        foreach (var t in Targets)
        {
            // Full target duplication — settings copied, but passwords intentionally NOT copied.
            vm.Targets.Add(new TargetEditorViewModel
            {
                Id = Guid.NewGuid(),
                Name = t.Name,
                Path = t.Path,
                EncryptionMode = t.EncryptionMode,
                EncryptionExtension = t.EncryptionExtension,
                AesKeySize = t.AesKeySize,
                Password = "",                       // never duplicate a secret
                RememberPassword = t.RememberPassword,
                SystemType = t.SystemType,
                BlockSizeKBOverride = t.BlockSizeKBOverride,
                ParallelismOverride = t.ParallelismOverride,
                MaxRetriesOverride = t.MaxRetriesOverride,
                RetryDelayMsOverride = t.RetryDelayMsOverride,
                RecycleBinEnabled = t.RecycleBinEnabled,
                RecycleRetentionDays = t.RecycleRetentionDays,
                CompressionAlgorithm = t.CompressionAlgorithm,
                CompressionLevel = t.CompressionLevel
            });
        }
        // Each exclusion is copied with its own Clone, so editing a rule in the copy does not
        // touch the original rule.
        foreach (var e in Exclusions) vm.Exclusions.Add(e.Clone());
        vm.NotifyExclusionsChanged();
        return vm;
    }
}
