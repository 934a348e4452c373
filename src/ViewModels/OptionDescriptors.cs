/*
 * Turns configuration enum values into display texts read from the Strings catalogue. The switch
 * methods answer one value at a time: a description, a tuning tip, an encryption hint, or a
 * compression hint built from algorithm and level. The static lists pair each enum value with its
 * label and, for most kinds, a description, ready to bind to a choice control. Each list is built
 * once by its property initializer when the class is first used, so it keeps the texts read at
 * that moment. The methods, by contrast, read the catalogue again on every call.
 */
using System.Collections.Generic;
using Ixtatra.Core.Configuration;

namespace Ixtatra.App.ViewModels;

/// <summary>
/// Holds one only-on-target policy with the label and explanation that OnlyOnTargetPolicies shows
/// for it. Like the other option lists, it carries the enum value, so a selected item can be
/// written straight back to the setting.
/// </summary>
public sealed record OnlyOnTargetOption(OnlyOnTargetPolicy Kind, string Label, string Description);

/// <summary>
/// Maps Core enum values to UI texts: title (shown in comboboxes etc.) + explainer, taken from the
/// Strings catalogue. Targets: comparison modes plus the most common single-value settings
/// (conflict, exclusion, only-on-target, encryption, target system, compression).
/// </summary>
public static class OptionDescriptors
{
    /// <summary>Display text for a target system class.</summary>
    public static string DescribeSystemType(TargetSystemType type) => type switch
    {
        TargetSystemType.LocalSsd => Localization.Strings.Get("Sys_Describe_LocalSsd"),
        TargetSystemType.LocalHdd => Localization.Strings.Get("Sys_Describe_LocalHdd"),
        TargetSystemType.Usb => Localization.Strings.Get("Sys_Describe_Usb"),
        TargetSystemType.Network => Localization.Strings.Get("Sys_Describe_Network"),
        TargetSystemType.Custom => Localization.Strings.Get("Sys_Describe_Custom"),
        TargetSystemType.Auto => Localization.Strings.Get("Sys_Describe_Auto"),
        _ => type.ToString(),
    };

    /// <summary>
    /// Preset-specific tuning tip — the settings the target class actually changes
    /// (per-file vs volume handle caveat, log-buffer strategy, utilization choice), shown under the
    /// system type choice so the classes are distinguishable and explainable.
    /// </summary>
    public static string TuningTipFor(TargetSystemType type) => type switch
    {
        TargetSystemType.LocalSsd => Localization.Strings.Get("Tip_LocalSsd"),
        TargetSystemType.LocalHdd => Localization.Strings.Get("Tip_LocalHdd"),
        TargetSystemType.Usb => Localization.Strings.Get("Tip_Usb"),
        TargetSystemType.Network => Localization.Strings.Get("Tip_Network"),
        TargetSystemType.Custom => Localization.Strings.Get("Tip_Custom"),
        _ => Localization.Strings.Get("Tip_Auto"),
    };

    /// <summary>
    /// Plain-language quality/speed hint for the Compression dialog. Store gets its own hint;
    /// every other algorithm gets the hint for the selected level.
    /// </summary>
    public static string CompressionHint(CompressionAlgorithm algorithm, int level)
    {
        // Store is checked before the level is ever looked at, so its hint does not depend on the
        // level. For example, Store with level 9 still returns the Comp_Hint_Store text.
        if (algorithm == CompressionAlgorithm.Store)
        {
            // The level-specific hints would not fit here, because Store does not use a
            // compression level at all.
            return Localization.Strings.Get("Comp_Hint_Store");
        }
        // Every non-Store algorithm shares the same per-level texts. For example, Deflate at level
        // 2 goes to LevelHint(2), which returns the low-range format with 2 filled in.
        return LevelHint(level);
    }

    /// <summary>
    /// Levels 1 to 3 share one format text and levels 7 and 8 share another, each with the level
    /// number inserted. Levels 0, 4, 5, 6 and 9 have fixed texts of their own. Any value outside 0
    /// to 9, such as -1 or 10, gives an empty string rather than an exception, so a caller sees an
    /// empty hint instead of a failure.
    /// </summary>
    private static string LevelHint(int level) => level switch
    {
        0 => Localization.Strings.Get("Comp_Hint_0"),
        // {0} is the level number.
#pragma warning disable CA1863
        1 or 2 or 3 => Localization.Strings.Format("Comp_Hint_LowFormat", level),
#pragma warning restore CA1863
        4 => Localization.Strings.Get("Comp_Hint_4"),
        5 => Localization.Strings.Get("Comp_Hint_5"),
        6 => Localization.Strings.Get("Comp_Hint_6"),
#pragma warning disable CA1863
        7 or 8 => Localization.Strings.Format("Comp_Hint_HighFormat", level),
#pragma warning restore CA1863
        9 => Localization.Strings.Get("Comp_Hint_9"),
        _ => "", // shouldn't happen — slider only goes 0..9
    };

    // A plain-language note shown beside the encryption control — makes the format trade-offs
    // transparent at the point of choice.
    /// <summary>Explorer-compatibility hint for the selected encryption mode.</summary>
    public static string ExplorerCompatHintFor(EncryptionMode mode) => mode switch
    {
        EncryptionMode.None => Localization.Strings.Get("ExplorerHint_None"),
        EncryptionMode.ZipNoPassword => Localization.Strings.Get("ExplorerHint_ZipNoPw"),
        EncryptionMode.ZipPerFileAes256 => Localization.Strings.Get("ExplorerHint_ZipPerFileAes"),
        EncryptionMode.SingleArchive7zLite => Localization.Strings.Get("ExplorerHint_SingleArchive"),
        EncryptionMode.SingleArchive7zAes256 => Localization.Strings.Get("ExplorerHint_SingleArchiveAes"),
        _ => "",
    };

    /// <summary>
    /// The order of entries is the order a bound control lists them, so size plus modification time
    /// comes first here. A ComparisonMode value that is not listed cannot be picked from this list,
    /// even if the enum defines it.
    /// </summary>
    public static IReadOnlyList<ComparisonModeOption> ComparisonModes { get; } =
    [
        new(Core.Configuration.ComparisonMode.SizeAndModifiedTime,
            Localization.Strings.Get("Compare_SizeMtime_Label"),
            Localization.Strings.Get("Compare_SizeMtime_Description")),
        new(Core.Configuration.ComparisonMode.SizeOnly,
            Localization.Strings.Get("Compare_SizeOnly_Label"),
            Localization.Strings.Get("Compare_SizeOnly_Description")),
    ];

    /// <summary>
    /// Five conflict policies are offered, starting with PreferNewer. Each one reads its own _Label
    /// and _Description keys, so adding a policy needs both catalogue entries as well as a new line
    /// here.
    /// </summary>
    public static IReadOnlyList<ConflictPolicyOption> ConflictPolicies { get; } =
    [
        new(Core.Configuration.ConflictPolicy.PreferNewer,
            Localization.Strings.Get("Conflict_PreferNewer_Label"),
            Localization.Strings.Get("Conflict_PreferNewer_Description")),
        new(Core.Configuration.ConflictPolicy.PreferSource,
            Localization.Strings.Get("Conflict_PreferSource_Label"),
            Localization.Strings.Get("Conflict_PreferSource_Description")),
        new(Core.Configuration.ConflictPolicy.PreferTarget,
            Localization.Strings.Get("Conflict_PreferTarget_Label"),
            Localization.Strings.Get("Conflict_PreferTarget_Description")),
        new(Core.Configuration.ConflictPolicy.AlwaysAsk,
            Localization.Strings.Get("Conflict_AlwaysAsk_Label"),
            Localization.Strings.Get("Conflict_AlwaysAsk_Description")),
        new(Core.Configuration.ConflictPolicy.SkipConflicts,
            Localization.Strings.Get("Conflict_Skip_Label"),
            Localization.Strings.Get("Conflict_Skip_Description")),
    ];

    /// <summary>
    /// Unlike the other lists, exclusion kinds carry only a label and no description. The three
    /// kinds are path, glob pattern and regular expression, in that display order.
    /// </summary>
    public static IReadOnlyList<ExclusionKindOption> ExclusionKinds { get; } =
    [
        new(ExclusionKind.Path, Localization.Strings.Get("Exclusion_Kind_Path")),
        new(ExclusionKind.GlobPattern, Localization.Strings.Get("Exclusion_Kind_Glob")),
        new(ExclusionKind.Regex, Localization.Strings.Get("Exclusion_Kind_Regex")),
    ];

    /// <summary>
    /// Only Restore, Remove and Skip are offered, in that order. The first entry is what a control
    /// bound to this list shows first, which is not necessarily the stored setting.
    /// </summary>
    public static IReadOnlyList<OnlyOnTargetOption> OnlyOnTargetPolicies { get; } =
    [
        new(OnlyOnTargetPolicy.Restore,
            Localization.Strings.Get("OnlyOnTarget_Restore_Label"),
            Localization.Strings.Get("OnlyOnTarget_Restore_Description")),
        new(OnlyOnTargetPolicy.Remove,
            Localization.Strings.Get("OnlyOnTarget_Remove_Label"),
            Localization.Strings.Get("OnlyOnTarget_Remove_Description")),
        new(OnlyOnTargetPolicy.Skip,
            Localization.Strings.Get("OnlyOnTarget_Skip_Label"),
            Localization.Strings.Get("OnlyOnTarget_Skip_Description")),
    ];

    /// <summary>Encryption modes with their titles and descriptions.</summary>
    public static IReadOnlyList<EncryptionModeOption> EncryptionModes { get; } =
    [
        new(EncryptionMode.None,
            Localization.Strings.Get("Enc_None_Label"),
            Localization.Strings.Get("Enc_None_Description")),
        new(EncryptionMode.ZipNoPassword,
            Localization.Strings.Get("Enc_ZipNoPw_Label"),
            Localization.Strings.Get("Enc_ZipNoPw_Description")),
        new(EncryptionMode.ZipPerFileAes256,
            Localization.Strings.Get("Enc_ZipPerFileAes_Label"),
            Localization.Strings.Get("Enc_ZipPerFileAes_Description")),
        new(EncryptionMode.SingleArchive7zLite,
            Localization.Strings.Get("Enc_SingleArchive_Label"),
            Localization.Strings.Get("Enc_SingleArchive_Description")),
        new(EncryptionMode.SingleArchive7zAes256,
            Localization.Strings.Get("Enc_SingleArchiveAes_Label"),
            Localization.Strings.Get("Enc_SingleArchiveAes_Description")),
    ];

    /// <summary>
    /// Auto is placed first in this list, while DescribeSystemType checks it last; the order of
    /// switch arms has no effect on display order. These entries read the Sys_*_Label and
    /// Sys_*_Description keys. DescribeSystemType reads separate Sys_Describe_* keys, so changing
    /// one set of texts does not change the other.
    /// </summary>
    public static IReadOnlyList<TargetSystemTypeOption> SystemTypes { get; } =
    [
        new(TargetSystemType.Auto,
            Localization.Strings.Get("Sys_Auto_Label"),
            Localization.Strings.Get("Sys_Auto_Description")),
        new(TargetSystemType.LocalSsd,
            Localization.Strings.Get("Sys_LocalSsd_Label"),
            Localization.Strings.Get("Sys_LocalSsd_Description")),
        new(TargetSystemType.LocalHdd,
            Localization.Strings.Get("Sys_LocalHdd_Label"),
            Localization.Strings.Get("Sys_LocalHdd_Description")),
        new(TargetSystemType.Usb,
            Localization.Strings.Get("Sys_Usb_Label"),
            Localization.Strings.Get("Sys_Usb_Description")),
        new(TargetSystemType.Network,
            Localization.Strings.Get("Sys_Network_Label"),
            Localization.Strings.Get("Sys_Network_Description")),
        new(TargetSystemType.Custom,
            Localization.Strings.Get("Sys_Custom_Label"),
            Localization.Strings.Get("Sys_Custom_Description")),
    ];

    /// <summary>
    /// Archive compression choice — contextual titles + plain explanations per option
    /// (catalogue Comp_* keys).
    /// </summary>
    public static IReadOnlyList<CompressionAlgorithmOption> CompressionAlgorithms { get; } =
    [
        new(CompressionAlgorithm.Store,
            Localization.Strings.Get("Comp_Store_Label"),
            Localization.Strings.Get("Comp_Store_Desc")),
        new(CompressionAlgorithm.Deflate,
            Localization.Strings.Get("Comp_Deflate_Label"),
            Localization.Strings.Get("Comp_Deflate_Desc")),
        new(CompressionAlgorithm.Lzma2Lite,
            Localization.Strings.Get("Comp_Lzma2_Label"),
            Localization.Strings.Get("Comp_Lzma2_Desc")),
    ];
}
