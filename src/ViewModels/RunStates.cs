using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Ixtatra.Core.Coordination;

namespace Ixtatra.App.ViewModels;

/// <summary>Glyph/Text/Farb-Eintrag je <see cref="FileRunState"/> für die Live-Statusliste.</summary>
public sealed record RunStateInfo(string Glyph, string Label, IBrush Brush);

/// <summary>
/// <para>Nicht-Farb-Redundanz: je Zustand ein Glyph und ein
/// Text (Farbe allein reicht nicht). Idle (grau), InProgress (blau), Completed (grün ✓),
/// Failed (rot ✗), Skipped (grau ·).</para>
/// <para>Status-Texte kommen aus dem Strings-Katalog und sind übersetzbar.</para>
/// </summary>
public static class RunStates
{
    private static readonly IBrush Green = new ImmutableSolidColorBrush(Color.Parse("#22C55E"));
    private static readonly IBrush Red = new ImmutableSolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush Grey = new ImmutableSolidColorBrush(Color.Parse("#6B7280"));
    private static readonly IBrush Blue = new ImmutableSolidColorBrush(Color.Parse("#38BDF8"));

    private static Dictionary<FileRunState, RunStateInfo> Table => new()
    {
        [FileRunState.Idle] =
            new RunStateInfo("", Localization.Strings.Get("RunState_Pending"), Grey),
        [FileRunState.InProgress] =
            new RunStateInfo("", Localization.Strings.Get("RunState_Running"), Blue),
        [FileRunState.Completed] =
            new RunStateInfo("✓", Localization.Strings.Get("RunState_Done"), Green),
        [FileRunState.Failed] =
            new RunStateInfo("✗", Localization.Strings.Get("RunState_Failed"), Red),
        [FileRunState.Skipped] =
            new RunStateInfo("·", Localization.Strings.Get("RunState_Skipped"), Grey),
    };

    public static RunStateInfo Info(FileRunState state) => Table[state];
}
