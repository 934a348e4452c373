/*
 * Maps diff actions and raw file operations to display info, and supplies the predicates and
 * option lists for the diff view's column filters. ForOperation or ForArchiveRebuild turns an
 * operation kind or diff kind into a DiffAction, and Info looks that action up in a static table
 * of glyph, label, brush and sort order. DiffFilters.Matches groups actions into filter
 * categories. ParseSize and ParseDate turn typed thresholds into values, and the two Compare
 * overloads test a row value against such a parsed threshold. The tables and option lists are
 * built once, when their class is initialised, and their labels are read from Localization.Strings
 * at that moment.
 */
using Avalonia.Media;
using Ixtatra.Core.Operations;
using Ixtatra.Core.Scanning;

namespace Ixtatra.App.ViewModels;

/// <summary>
/// How one diff action is displayed: its glyph, label, colour and sort order.
/// </summary>
public sealed record DiffActionInfo(DiffAction Action, string Glyph, string Label, IBrush Brush, int SortOrder)
{
    /// <summary>Removals are shown struck through.</summary>
    public bool StrikeThrough => Action is DiffAction.Delete or DiffAction.Recycle;
}

/// <summary>
/// Static lookup from a DiffAction to its shared, immutable display record, plus the rules that
/// derive an action from scan and operation results.
/// </summary>
public static class DiffActions
{
    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for an action that has no entry in Table.
    /// </summary>
    public static DiffActionInfo Info(DiffAction action) => Table[action];

    /// <summary>What a raw <see cref="FileOperationKind"/> means for the diff view's middle token.</summary>
    public static DiffAction ForOperation(FileOperationKind kind, DiffKind diffKind) => kind switch
    {
        FileOperationKind.Copy or FileOperationKind.Update =>
            diffKind == DiffKind.SourceOnly ? DiffAction.CopyToTarget : DiffAction.UpdateTarget,
        FileOperationKind.RestoreToSource => DiffAction.RestoreToSource,
        FileOperationKind.Delete => DiffAction.Delete,
        FileOperationKind.RecycleBin => DiffAction.Recycle,
        FileOperationKind.AskUser => DiffAction.Conflict,
        _ => diffKind == DiffKind.Identical ? DiffAction.Unchanged : DiffAction.Skipped,
    };

    /// <summary>ARCHIVE (rebuild) semantics: copy/update both mean “into the archive”.</summary>
    public static DiffAction ForArchiveRebuild(DiffKind kind) => kind switch
    {
        DiffKind.SourceOnly => DiffAction.CopyToTarget,
        DiffKind.Identical => DiffAction.Unchanged,
        DiffKind.TargetMissingFromSource => DiffAction.Delete,
        _ => DiffAction.UpdateTarget,
    };

    /// <summary>
    /// Immutable brushes are created once and shared by every row that shows the same action.
    /// </summary>
    private static readonly IBrush Green = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush Amber = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush Blue = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#38BDF8"));
    private static readonly IBrush Red = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush Orange = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#FB923C"));
    private static readonly IBrush Grey = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#9CA3AF"));

    /// <summary>
    /// SortOrder runs 0 to 8 in entry order, so sorting by it groups new, update, restore, delete,
    /// recycle, conflict, unchanged, skipped and excluded rows. Delete and Recycle reuse the "→"
    /// glyph and are told apart by colour and label, while StrikeThrough marks both.
    /// </summary>
    private static readonly Dictionary<DiffAction, DiffActionInfo> Table = new()
    {
        [DiffAction.CopyToTarget] = new(DiffAction.CopyToTarget, "→", Localization.Strings.Get("DiffAction_New"), Green, 0),
        [DiffAction.UpdateTarget] = new(DiffAction.UpdateTarget, "→", Localization.Strings.Get("DiffAction_Update"), Amber, 1),
        [DiffAction.RestoreToSource] = new(DiffAction.RestoreToSource, "←", Localization.Strings.Get("DiffAction_Restore"), Blue, 2),
        [DiffAction.Delete] = new(DiffAction.Delete, "→", Localization.Strings.Get("DiffAction_Delete"), Red, 3),
        [DiffAction.Recycle] = new(DiffAction.Recycle, "→", Localization.Strings.Get("DiffAction_Recycle"), Orange, 4),
        [DiffAction.Conflict] = new(DiffAction.Conflict, "⚠", Localization.Strings.Get("DiffAction_Conflict"), Amber, 5),
        [DiffAction.Unchanged] = new(DiffAction.Unchanged, "=", Localization.Strings.Get("DiffAction_Unchanged"), Grey, 6),
        [DiffAction.Skipped] = new(DiffAction.Skipped, "∅", Localization.Strings.Get("DiffAction_Skipped"), Grey, 7),
        [DiffAction.Excluded] = new(DiffAction.Excluded, "⊘", Localization.Strings.Get("DiffAction_Excluded"), Grey, 8),
    };
}

/// <summary>One entry of the filter popup's action combo (a value plus its display label).</summary>
public sealed record DiffActionFilterOption(DiffActionFilter Kind, string Label);

/// <summary>One operator of a text column's filter popup.</summary>
public sealed record TextFilterOpOption(TextFilterOp Kind, string Label);

/// <summary>One operator of a numeric column's filter popup.</summary>
public sealed record NumberFilterOpOption(NumberFilterOp Kind, string Label);

/// <summary>
/// Pure predicates behind the per-column filter popups of the diff view: action classification,
/// size/date parsing and the numeric comparison.
/// </summary>
public static class DiffFilters
{
    /// <summary>Whether a row's action passes the selected filter category.</summary>
    public static bool Matches(this DiffActionFilter filter, DiffAction action) => filter switch
    {
        DiffActionFilter.All => true,
        DiffActionFilter.AnyChange => action is not (DiffAction.Unchanged or DiffAction.Skipped or DiffAction.Excluded),
        DiffActionFilter.ToTarget => action is DiffAction.CopyToTarget or DiffAction.UpdateTarget,
        DiffActionFilter.ToSource => action is DiffAction.RestoreToSource,
        DiffActionFilter.Removal => action is DiffAction.Delete or DiffAction.Recycle,
        DiffActionFilter.Conflict => action is DiffAction.Conflict,
        DiffActionFilter.Unchanged => action is DiffAction.Unchanged or DiffAction.Skipped,
        DiffActionFilter.Excluded => action is DiffAction.Excluded,
        _ => true,
    };

    /// <summary>
    /// Parses a human size ("1.5", "1,5 MB", "2gib", "4096") into bytes, using binary units.
    /// Whitespace around the number and the unit is ignored; unrecognised input yields null.
    /// </summary>
    public static long? ParseSize(string? text)
    {
        // Null, empty and all-whitespace input means "no threshold", which Compare treats as
        // matching every row.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        // Scans back from the end over letters and spaces to find where the unit starts. For
        // "2gib" the scan stops after '2', giving unit "gib" and number "2". For "1e3" the last
        // character is a digit, so the unit is empty and the exponent stays with the number.
        var split = trimmed.Length;
        while (split > 0 && (char.IsLetter(trimmed[split - 1]) || trimmed[split - 1] == ' '))
        {
            split--;
        }

        // The unit match ignores case, so "MB", "mb" and "Mb" all map to the same factor.
        var unit = trimmed[split..].Trim().ToLowerInvariant();
        // Decimal and binary spellings share one factor. "kb" and "kib" are both 1024, and "2gib"
        // becomes 2 × 1073741824 = 2147483648 bytes. Any other letters, such as "nan" or "xb",
        // select -1 and the input is rejected.
        var factor = unit switch
        {
            "" or "b" => 1L,
            "kb" or "kib" or "k" => 1024L,
            "mb" or "mib" or "m" => 1024L * 1024,
            "gb" or "gib" or "g" => 1024L * 1024 * 1024,
            "tb" or "tib" or "t" => 1024L * 1024 * 1024 * 1024,
            _ => -1L,
        };

        if (factor < 0)
        {
            return null;
        }

        // Input made only of a unit, such as "MB", leaves an empty number, which fails both parses
        // and yields null.
        var number = trimmed[..split].Trim();
        // The current culture is tried first, so "1,5" is 1.5 where comma is the decimal
        // separator. The invariant fallback then accepts "1.5". NumberStyles.Float does not allow
        // thousands separators, so "1,5" fails under the invariant culture.
        if (!double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value) &&
            !double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return null;
        }

        // The product is a double, so fractional results are possible. "1.5" with no unit is 1.5
        // bytes.
        var bytes = value * factor;
        // Negative and out-of-range results are rejected rather than wrapped. The cast truncates
        // toward zero, so 1.5 bytes becomes 1.
        return bytes is < 0 or > (double)long.MaxValue ? null : (long)bytes;
    }

    /// <summary>
    /// Parses a threshold into a local date + whether it carries no time of day
    /// ("2026-05-01", "1.5.2026", "2026-05-01 12:30"). Unrecognised input yields null.
    /// </summary>
    public static (DateTime Value, bool DateOnly)? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        // The current culture is tried before the invariant one, so an ambiguous day/month order
        // follows the user's locale. With DateTimeStyles.None the result has no time-zone
        // conversion applied. An explicit time of exactly midnight is also reported as date-only.
        return DateTime.TryParse(
                   trimmed,
                   System.Globalization.CultureInfo.CurrentCulture,
                   System.Globalization.DateTimeStyles.None,
                   out var parsed) ||
               DateTime.TryParse(
                   trimmed,
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None,
                   out parsed)
            ? (parsed, parsed.TimeOfDay == TimeSpan.Zero)
            : null;
    }

    /// <summary>
    /// Checks run in order: Any passes, a missing threshold passes, and only then is an unknown
    /// value rejected. An empty filter box therefore still shows rows with unknown sizes. Example:
    /// Greater with threshold 1024 and value 2048 gives true.
    /// </summary>
    public static bool Compare(NumberFilterOp op, long? threshold, long value) => op switch
    {
        NumberFilterOp.Any => true,
        _ when threshold is null => true,
        // Negative values are unknown and never match.
        _ when value < 0 => false,
        NumberFilterOp.Equal => value == threshold,
        NumberFilterOp.NotEqual => value != threshold,
        NumberFilterOp.Less => value < threshold,
        NumberFilterOp.LessOrEqual => value <= threshold,
        NumberFilterOp.Greater => value > threshold,
        NumberFilterOp.GreaterOrEqual => value >= threshold,
        _ => true,
    };

    /// <summary>
    /// Date counterpart of the numeric Compare, with the same pass-through order for Any and a
    /// missing threshold.
    /// </summary>
    public static bool Compare(NumberFilterOp op, (DateTime Value, bool DateOnly)? threshold, DateTime value)
    {
        if (op == NumberFilterOp.Any || threshold is null)
        {
            return true;
        }

        // DateTime.MinValue is the columns' "not available" sentinel.
        if (value == DateTime.MinValue)
        {
            return false;
        }

        var (thresholdDate, dateOnly) = threshold.Value;
        // For a date-only threshold the row value is cut to midnight, so Equal matches any time on
        // that day. For a 15:00 value on the threshold day, Equal is true and Greater is false;
        // without the cut, Greater would be true.
        var left = dateOnly ? value.Date : value;
        return op switch
        {
            NumberFilterOp.Equal => left == thresholdDate,
            NumberFilterOp.NotEqual => left != thresholdDate,
            NumberFilterOp.Less => left < thresholdDate,
            NumberFilterOp.LessOrEqual => left <= thresholdDate,
            NumberFilterOp.Greater => left > thresholdDate,
            NumberFilterOp.GreaterOrEqual => left >= thresholdDate,
            _ => true,
        };
    }

    /// <summary>
    /// Entries appear in the order listed, and each pairs a DiffActionFilter with a label resolved
    /// once at type initialisation.
    /// </summary>
    public static IReadOnlyList<DiffActionFilterOption> ActionFilters { get; } =
    [
        new(DiffActionFilter.All, Localization.Strings.Get("Filter_Action_All")),
        new(DiffActionFilter.AnyChange, Localization.Strings.Get("Filter_Action_AnyChange")),
        new(DiffActionFilter.ToTarget, Localization.Strings.Get("Filter_Action_ToTarget")),
        new(DiffActionFilter.ToSource, Localization.Strings.Get("Filter_Action_ToSource")),
        new(DiffActionFilter.Removal, Localization.Strings.Get("Filter_Action_Removal")),
        new(DiffActionFilter.Conflict, Localization.Strings.Get("Filter_Action_Conflict")),
        new(DiffActionFilter.Unchanged, Localization.Strings.Get("Filter_Action_Unchanged")),
        new(DiffActionFilter.Excluded, Localization.Strings.Get("Filter_Action_Excluded")),
    ];

    /// <summary>
    /// Text operators for the text-column popups, with labels from Localization.Strings.
    /// </summary>
    public static IReadOnlyList<TextFilterOpOption> TextOps { get; } =
    [
        new(TextFilterOp.Contains, Localization.Strings.Get("Filter_Text_Contains")),
        new(TextFilterOp.NotContains, Localization.Strings.Get("Filter_Text_NotContains")),
        new(TextFilterOp.StartsWith, Localization.Strings.Get("Filter_Text_StartsWith")),
        new(TextFilterOp.EndsWith, Localization.Strings.Get("Filter_Text_EndsWith")),
        new(TextFilterOp.Exact, Localization.Strings.Get("Filter_Text_Exact")),
        new(TextFilterOp.Regex, Localization.Strings.Get("Filter_Text_Regex")),
    ];

    /// <summary>
    /// Numeric operators use fixed symbols instead of localised labels. The dash entry is Any,
    /// which makes both Compare overloads pass every row.
    /// </summary>
    public static IReadOnlyList<NumberFilterOpOption> NumberOps { get; } =
    [
        new(NumberFilterOp.Any, "—"),
        new(NumberFilterOp.Equal, "="),
        new(NumberFilterOp.NotEqual, "≠"),
        new(NumberFilterOp.Less, "<"),
        new(NumberFilterOp.LessOrEqual, "≤"),
        new(NumberFilterOp.Greater, ">"),
        new(NumberFilterOp.GreaterOrEqual, "≥"),
    ];
}
