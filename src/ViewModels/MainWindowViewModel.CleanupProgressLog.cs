/*
 * Removes duplicate files on the selected job's targets that use a per-file extension, and turns
 * run progress into the progress, ETA and run-summary labels. Cleanup scans and deletes per target
 * on the thread pool under the shared _cts, and totals the deleted count and freed bytes across
 * targets. UpdateProgress stores the last processed byte count, which BuildRunSummary later
 * divides by the time since _runStartedAt. Log stamps each line with the time and adds it to
 * LogLines on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixtatra.App.Localization;
using Ixtatra.Core.Configuration;
using Ixtatra.Infrastructure.Storage;

namespace Ixtatra.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable, IRowExclusionMenu
{
    // ---------- Cleanup ----------
    private async Task CleanupAsync()
    {
        if (SelectedJob is null) return;

        // Only targets with a per-file extension are scanned. When there are none, the summary
        // says so and the method returns without marking the view model busy.
        var perFileTargets = SelectedJob.Targets.Where(t => t.UsesPerFileExtension).ToList();
        if (perFileTargets.Count == 0)
        {
            CleanupSummary = Strings.Get("Log_CleanupNoEncTargets");
            Log(CleanupSummary);
            return;
        }

        IsBusy = true;
        CurrentRunKind = RunKind.Cleanup;
        CleanupSummary = "";
        StatusText = Strings.Get("StatusBar_CleanupScan");
        // _cts is the shared source that RunOrCancel cancels when the cleanup button is pressed
        // again while this run is active.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            int totalDeleted = 0;
            long totalFreed = 0;
            foreach (var t in perFileTargets)
            {
                var spec = t.ToTargetSpec();
                // The token goes to both Task.Run and the scan, so cancellation works before and
                // during the work; an OperationCanceledException lands in the catch below.
                var candidates = await Task.Run(
                    () => _cleanup.ScanAsync(spec.Path, spec.Encryption.FileExtension, token), token);

                // A target without duplicates is logged and skipped; the loop continues with the
                // next target.
                if (candidates.Count == 0)
                {
                    Log(Strings.Format("Log_CleanupNoDuplicatesFormat", spec.Path));
                    continue;
                }

                Log(Strings.Format("Log_CleanupDuplicatesFoundFormat", spec.Path, candidates.Count));
                var report = await Task.Run(() => _cleanup.DeleteAsync(candidates, token), token);

                totalDeleted += report.Deleted;
                totalFreed += report.FreedBytes;

                // Deletion failures are only logged and do not stop the loop; the totals count
                // only what the report says was deleted.
                if (report.Failures.Count > 0)
                    foreach (var f in report.Failures)
                        Log(Strings.Get("Log_CleanupErrorPrefix") + f);
            }

            StatusText = Strings.Format("StatusBar_CleanupDoneFormat", totalDeleted, FormatBytes(totalFreed));
            CleanupSummary = StatusText;
            Log(StatusText);
        }
        catch (OperationCanceledException)
        {
            StatusText = Strings.Get("StatusBar_Cancelled");
            CleanupSummary = Strings.Get("Log_CleanupCancelled");
            Log(CleanupSummary);
        }
        catch (Exception ex)
        {
            StatusText = Strings.Get("StatusBar_Error");
            CleanupSummary = Strings.Format("Log_CleanupFailedFormat", ex.Message);
            Log(CleanupSummary);
        }
        finally
        {
            // Runs after success, cancellation or error alike; nulling _cts makes the next run
            // create a fresh source.
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
            CurrentRunKind = RunKind.None;
        }
    }

    // ---------- Progress / ETA / Summary ----------

    private void UpdateProgress(Ixtatra.Core.Coordination.RunProgress p)
    {
        ProgressFraction = p.OperationsFraction;
        // Counts use thousands separators (N0), e.g. "1,234 / 5,000 Ops" in an English culture.
        ProgressLabel = $"{p.CompletedOperations:N0} / {p.TotalOperations:N0} Ops · {FormatBytes(p.BytesProcessed)} / {FormatBytes(p.TotalBytes)}";

        var now = DateTime.Now;
        // _lastEtaUpdate starts at DateTime.MinValue, so the first event always computes an ETA.
        // With the 2 s interval, events at 0.0 s, 1.5 s and 2.1 s recompute it at 0.0 s and 2.1 s
        // only.
        if (now - _lastEtaUpdate >= EtaUpdateInterval)
        {
            EtaLabel = ComputeEta(p);
            _lastEtaUpdate = now;
        }
        _lastBytesProcessed = p.BytesProcessed;
        // An empty path keeps the previous one, so the label does not blank between files.
        if (!string.IsNullOrEmpty(p.CurrentRelativePath))
            CurrentOperationPath = p.CurrentRelativePath;
    }

    /// <summary>
    /// Returns an empty string when no run start was recorded. The average rate is bytes over
    /// elapsed seconds, e.g. 300 MB in 60 s gives 5 MB/s; with zero bytes or time the fallback text
    /// is used. Copied and restored files are counted together, and each part is left empty when
    /// its count is zero.
    /// </summary>
    private string BuildRunSummary(int copied, int skipped, int restored, int failures)
    {
        if (_runStartedAt is null) return "";
        var elapsed = DateTime.Now - _runStartedAt.Value;
        var bytes = _lastBytesProcessed;
        var rate = elapsed.TotalSeconds > 0 && bytes > 0
            ? bytes / elapsed.TotalSeconds
            : 0.0;
        var rateLabel = rate > 0
            ? FormatBytes((long)rate) + "/s"
            : Strings.Get("Summary_RateFallback");
        var endTime = DateTime.Now.ToString("HH:mm:ss");
        var filesPart = (copied + restored) > 0
            ? Strings.Format("Summary_FilesFormat", copied + restored)
            : "";
        var failuresPart = failures > 0 ? Strings.Format("Summary_FailuresFormat", failures) : "";
        var skippedPart = skipped > 0 ? Strings.Format("Summary_SkippedFormat", skipped) : "";
        return Strings.Format("Summary_LastRunFormat",
            FormatDuration(elapsed), rateLabel, FormatBytes(bytes),
            filesPart, skippedPart, failuresPart, endTime);
    }

    /// <summary>
    /// Needs a start time and a known total; under 2 s, or with nothing processed yet, it reports
    /// that it is still estimating. Example: 200 of 1,000 MB after 40 s gives 5 MB/s, and the
    /// remaining 800 MB gives 160 s, shown as "2min 40s".
    /// </summary>
    private string ComputeEta(Ixtatra.Core.Coordination.RunProgress p)
    {
        if (_runStartedAt is null || p.TotalBytes <= 0) return "";
        var elapsed = DateTime.Now - _runStartedAt.Value;
        if (elapsed.TotalSeconds < 2 || p.BytesProcessed <= 0)
            return Strings.Get("Eta_Estimating");
        if (p.BytesProcessed >= p.TotalBytes)
            return Strings.Get("Eta_AlmostDone");
        var remainingBytes = p.TotalBytes - p.BytesProcessed;
        var rate = p.BytesProcessed / elapsed.TotalSeconds; // bytes per second
        if (rate <= 0) return Strings.Get("Eta_Estimating");
        var remaining = TimeSpan.FromSeconds(remainingBytes / rate);
        var endsAt = DateTime.Now + remaining;
        return Strings.Format("Eta_RemainingFormat", FormatDuration(remaining), FormatEndTime(endsAt), FormatBytes((long)rate));
    }

    /// <summary>
    /// Truncates rather than rounds and shows two units at most: 45 s gives "45s", 3,725 s gives
    /// "1h 02min", 90,000 s gives "1d 01h".
    /// </summary>
    private static string FormatDuration(TimeSpan ts)
    {
        if (ts.TotalSeconds < 60)   return $"{(int)ts.TotalSeconds}s";
        if (ts.TotalMinutes < 60)   return $"{(int)ts.TotalMinutes}min {ts.Seconds:D2}s";
        if (ts.TotalHours < 24)     return $"{(int)ts.TotalHours}h {ts.Minutes:D2}min";
        return $"{(int)ts.TotalDays}d {ts.Hours:D2}h";
    }

    private static string FormatEndTime(DateTime end)
    {
        // Today: show only time; otherwise include date so long jobs that end tomorrow stay obvious.
        return end.Date == DateTime.Now.Date ? end.ToString("HH:mm:ss") : end.ToString(Strings.Get("Eta_EndDatePattern"));
    }

    // ---------- Logging ----------

    private void Log(string line)
    {
        // The timestamp is taken when Log is called. Calls from other threads are posted to the UI
        // thread because LogLines is a bound collection.
        var stamped = $"[{DateTime.Now:HH:mm:ss}] {line}";
        if (Dispatcher.UIThread.CheckAccess()) LogLines.Add(stamped);
        else Dispatcher.UIThread.Post(() => LogLines.Add(stamped));
    }
}
