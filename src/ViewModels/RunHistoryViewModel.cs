/*
 * Turns stored run records into display strings and loads a target's history for the view, newest
 * first. RunHistoryEntryViewModel computes each string once in its constructor, and only the start
 * time is formatted on each read. RunHistoryViewModel resets its state on every load, fills
 * Entries in reverse store order, and exposes the first entry as LatestRun. A cancel is rethrown,
 * while any other load error only sets HasError and ErrorMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Ixtatra.Core.History;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixtatra.App.ViewModels;

/// <summary>
/// Wandelt einen Core-<see cref="RunRecord"/> in anzeigefertige Strings (Startzeit, Dauer,
/// Dateien, Datenmenge, Durchsatz, Status) um. Kultur am Anzeige-Punkt (Core liefert rohe Werte).
/// </summary>
public sealed class RunHistoryEntryViewModel
{
    public RunHistoryEntryViewModel(RunRecord record)
    {
        Record = record;
        // CA1863 (CompositeFormat) — each branch is a distinct "Run_*Format" key, runtime localized.
#pragma warning disable CA1863
        StartedLocal = record.StartedUtc.ToLocalTime();
        // Examples: 90,500 ms gives "1 min 30 s", and 3,725,000 ms gives "1 h 02 min".
        DurationDisplay = FormatDuration(TimeSpan.FromMilliseconds(record.DurationMs));
        BytesDisplay = FormatBytes(record.Stats.ProcessedBytes);
        // A zero or negative throughput shows a dash instead of a number.
        ThroughputDisplay = record.Stats.ThroughputMBps > 0
            ? record.Stats.ThroughputMBps.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB/s"
            : "—";

        // The skipped part is appended only when files were skipped, so "1,234" may become "1,234"
        // followed by the localized skipped text.
        string skippedPart = record.Stats.SkippedFiles > 0
            ? Localization.Strings.Format("Run_FilesSkipped_Format", record.Stats.SkippedFiles)
            : string.Empty;
        FilesDisplay = $"{record.Stats.ProcessedFiles:N0}{skippedPart}";

        // Enum values without a case fall back to their ToString name.
        StatusDisplay = record.Status switch
        {
            RunStatus.Success => Localization.Strings.Get("Run_Status_Success"),
            RunStatus.PartialFailure => Localization.Strings.Format("Run_Status_PartialFailure_Format", record.Stats.FailedFiles),
            RunStatus.Failed => Localization.Strings.Get("Run_Status_Failed"),
            RunStatus.Cancelled => Localization.Strings.Get("Run_Status_Cancelled"),
            _ => record.Status.ToString(),
        };

        ModeDisplay = record.Mode switch
        {
            RunMode.Backup => Localization.Strings.Get("Run_Mode_Backup"),
            RunMode.Restore => Localization.Strings.Get("Run_Mode_Restore"),
            _ => record.Mode.ToString(),
        };
#pragma warning restore CA1863
    }

    public RunRecord Record { get; }
    public DateTime StartedLocal { get; }

    /// <summary>Startzeit in aktueller Kultur (Anzeige-Punkt).</summary>
    public string StartedDisplay => StartedLocal.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    public string DurationDisplay { get; }
    public string FilesDisplay { get; }
    public string BytesDisplay { get; }
    public string ThroughputDisplay { get; }
    public string StatusDisplay { get; }
    public string ModeDisplay { get; }

    private static string FormatDuration(TimeSpan d)
    {
        if (d.TotalSeconds < 1) return "<1 s";
        if (d.TotalMinutes < 1) return $"{(int)d.TotalSeconds} s";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes} min {d.Seconds:00} s";
        return $"{(int)d.TotalHours} h {d.Minutes:00} min";
    }

    private static string FormatBytes(long bytes)
    {
        // Zero and negative sizes both show "0 B"; 1536 bytes gives "1.5 KB" in the current
        // culture's number format.
        if (bytes <= 0) return "0 B";
        if (bytes < 1024) return $"{bytes:N0} B";
        if (bytes < 1024L * 1024) return $"{(bytes / 1024.0):N1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{(bytes / (1024.0 * 1024)):N1} MB";
        return $"{(bytes / (1024.0 * 1024 * 1024)):N2} GB";
    }
}

/// <summary>
/// Lädt die Lauf-History eines Ziels und hält sie (neueste zuerst) als
/// <see cref="RunHistoryEntryViewModel"/> bereit.
///
/// <para>Das <c>CancellationToken</c> wird an den <see cref="RunHistoryStore"/> weitergereicht;
/// ein Abbruch wird an den Aufrufer weitergegeben und nicht als Fehler angezeigt.</para>
/// </summary>
public partial class RunHistoryViewModel : ViewModelBase
{
    [ObservableProperty]
    private RunHistoryEntryViewModel? _latestRun;

    [ObservableProperty]
    private bool _hasHistory;

    [ObservableProperty]
    private bool _hasError;

    public ObservableCollection<RunHistoryEntryViewModel> Entries { get; } = [];

    [ObservableProperty]
    private string _errorMessage = "";

    public async Task LoadAsync(string targetPath, bool isSingleArchive, CancellationToken ct)
    {
        // Every load starts from the empty, error-free state, which a blank path leaves unchanged.
        Entries.Clear();
        LatestRun = null;
        HasHistory = false;
        HasError = false;
        ErrorMessage = "";
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return;
        }

        try
        {
            var path = TargetMetadataPaths.RunHistoryPath(targetPath, isSingleArchive);
            var store = new RunHistoryStore(path);
            // ConfigureAwait(true) resumes on the caller's context, so Entries and the observable
            // properties are updated there.
            var records = await store.LoadAsync(ct).ConfigureAwait(true);
            // A cancel that arrives after loading discards the records instead of showing them.
            ct.ThrowIfCancellationRequested();
            // neueste zuerst
            for (int i = records.Count - 1; i >= 0; i--)
            {
                Entries.Add(new RunHistoryEntryViewModel(records[i]));
            }

            LatestRun = Entries.Count > 0 ? Entries[0] : null;
            HasHistory = Entries.Count > 0;
        }
        catch (OperationCanceledException)
        {
            throw;  // Abbruch weiterreichen, nicht als Fehler anzeigen
        }
        catch (Exception ex)
        {
            // LatestRun and HasHistory keep their reset values whenever a load fails.
            HasError = true;
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Applies the same reset that LoadAsync does before loading.
    /// </summary>
    public void Clear()
    {
        Entries.Clear();
        LatestRun = null;
        HasHistory = false;
        HasError = false;
        ErrorMessage = "";
    }
}
