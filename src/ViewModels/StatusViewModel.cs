/*
 * Shows the selected target's run history, a manifest summary and the state of its recycle bin.
 * Changing SelectedTarget starts ReloadAsync, which cancels any earlier load and then loads
 * history, the manifest summary and the recycle summary in that order on one cancellation token.
 * Each loader first clears its own properties, then sets either summary fields or a note saying
 * why no summary is shown. EmptyRecycleBinAsync purges the bin on the thread pool and then reloads
 * everything.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.History;
using Ixtatra.Core.Manifest;
using Ixtatra.Core.Storage;
using Ixtatra.Infrastructure.Manifest;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixtatra.App.ViewModels;

public partial class StatusViewModel : ViewModelBase
{
    [ObservableProperty] private TargetEditorViewModel? _selectedTarget;
    [ObservableProperty] private string _targetSummary = Localization.Strings.Get("Status_NoTargetSelected");

    public RunHistoryViewModel History { get; } = new();

    [ObservableProperty] private bool _hasManifest;
    [ObservableProperty] private string _manifestSummary = "";
    [ObservableProperty] private int _manifestEntryCount;
    [ObservableProperty] private string _manifestGeneratedDisplay = "";
    [ObservableProperty] private string _manifestHashAlgorithm = "";
    [ObservableProperty] private bool _hasManifestNote;
    [ObservableProperty] private string _manifestNote = "";

    [ObservableProperty] private bool _hasRecycleBin;
    [ObservableProperty] private string _recycleSummary = "";
    [ObservableProperty] private bool _isPurgingRecycle;
    [ObservableProperty] private bool _hasRecycleNote;
    [ObservableProperty] private string _recycleNote = "";
    [ObservableProperty] private string _recyclePath = "";

    /// <summary>
    /// Token source of the current reload, replaced on every ReloadAsync so that a newer selection
    /// cancels an older load still running.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand EmptyRecycleBinCommand { get; }

    public StatusViewModel()
    {
        RefreshCommand = new AsyncRelayCommand(ReloadAsync);
        // Emptying is allowed only while a non-empty bin is shown and no purge runs; every change
        // to either flag must call NotifyCanExecuteChanged or the button state goes stale.
        EmptyRecycleBinCommand = new AsyncRelayCommand(EmptyRecycleBinAsync, () => HasRecycleBin && !IsPurgingRecycle);
    }

    public bool HasTarget => SelectedTarget is not null;

    partial void OnSelectedTargetChanged(TargetEditorViewModel? value)
    {
        OnPropertyChanged(nameof(HasTarget));
        // Not awaited: ReloadAsync swallows its own cancellation, so a later selection change
        // simply supersedes this load.
        _ = ReloadAsync();
    }

    partial void OnHasRecycleBinChanged(bool value) => EmptyRecycleBinCommand.NotifyCanExecuteChanged();

    public async Task ReloadAsync()
    {
        // Cancel comes before Dispose so the previous load observes cancellation through the token
        // it already captured.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;
        var t = SelectedTarget;
        // Falls back to a "no target" or "no path" text; otherwise the path itself is the summary.
        TargetSummary = t is null
            ? Localization.Strings.Get("Status_NoTargetSelected")
            : string.IsNullOrWhiteSpace(t.Path) ? Localization.Strings.Get("Status_NoPathSet") : t.Path;
        if (t is null || string.IsNullOrWhiteSpace(t.Path))
        {
            History.Clear();
            ClearManifest();
            ClearRecycle();
            return;
        }

        try
        {
            // Awaited one after another on the captured context, so property updates stay on the
            // UI thread; cancellation skips the remaining steps.
            await History.LoadAsync(t.Path, t.IsSingleArchive, ct).ConfigureAwait(true);
            await LoadManifestSummaryAsync(t, ct).ConfigureAwait(true);
            await LoadRecycleSummaryAsync(t, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task LoadRecycleSummaryAsync(TargetEditorViewModel t, CancellationToken ct)
    {
        ClearRecycle();
        var spec = t.ToTargetSpec();
        // Single archives have no recycle bin, so a note takes the place of a summary.
        if (t.IsSingleArchive)
        {
            HasRecycleNote = true;
            RecycleNote = Localization.Strings.Get("Status_RecycleSingleArchiveNote");
            return;
        }

        // Comparing with true also treats a null RecycleBin setting as disabled.
        if (spec.RecycleBin?.Enabled != true)
        {
            HasRecycleNote = true;
            RecycleNote = Localization.Strings.Get("Status_RecycleNotEnabled");
            return;
        }

        try
        {
            var bin = new RecycleBin(t.Path);
            RecyclePath = bin.RecycleRoot;
            var summary = await bin.GetSummaryAsync(ct).ConfigureAwait(true);
            if (summary.FileCount == 0)
            {
                HasRecycleNote = true;
                RecycleNote = Localization.Strings.Get("Status_RecycleEmpty");
                return;
            }

            HasRecycleBin = true;
            // Whole days between the oldest item's date and today (UTC), clamped to 0 for future
            // dates; oldest on the 1st and today the 4th gives 3.
            var daysOld = summary.OldestDate.HasValue
                ? Math.Max(0, (DateTime.UtcNow.Date - summary.OldestDate.Value.Date).Days)
                : 0;
            // For example, 1234 files totalling 5 MiB, oldest 3 days ago, give "1,234 · 5.0 MB ·
            // 3d" (separators follow the culture); without an oldest date the age part is left
            // off.
            RecycleSummary = $"{summary.FileCount:N0} · {FormatBytes(summary.TotalBytes)}"
                + (summary.OldestDate.HasValue ? $" · {daysOld}d" : "");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Read failures become a note carrying the exception message; cancellation is not
            // caught here and ends ReloadAsync.
            HasRecycleNote = true;
            RecycleNote = Localization.Strings.Get("Status_RecycleReadError_Prefix") + ex.Message;
        }
    }

    public async Task EmptyRecycleBinAsync()
    {
        var t = SelectedTarget;
        // Same guards as the summary: no target, no path, or a single archive leaves nothing to
        // purge.
        if (t is null || string.IsNullOrWhiteSpace(t.Path) || t.IsSingleArchive)
            return;
        IsPurgingRecycle = true;
        EmptyRecycleBinCommand.NotifyCanExecuteChanged();
        try
        {
            var bin = new RecycleBin(t.Path);
            // Runs on the thread pool with no cancellation, so switching targets does not
            // interrupt a purge.
            await Task.Run(() => bin.PurgeAllAsync(CancellationToken.None))
                .ConfigureAwait(true);
            // Reloads history, manifest and recycle counts so the view reflects the emptied bin.
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            HasRecycleNote = true;
            RecycleNote = Localization.Strings.Get("Status_RecycleReadError_Prefix") + ex.Message;
        }
        finally
        {
            // Runs even when the purge fails, so the command becomes available again.
            IsPurgingRecycle = false;
            EmptyRecycleBinCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task LoadManifestSummaryAsync(TargetEditorViewModel t, CancellationToken ct)
    {
        ClearManifest();
        var spec = t.ToTargetSpec();
        // Whether metadata is encrypted picks the manifest path and decides whether a password is
        // required.
        var encrypted = spec.Encryption.Format.EncryptsMetadata;
        var pwd = t.NeedsPassword ? t.Password : null;
        // A single archive's container is its parent folder; otherwise the target path is the
        // folder itself.
        var containerDir = t.IsSingleArchive ? Path.GetDirectoryName(t.Path) : t.Path;
        if (string.IsNullOrWhiteSpace(containerDir) || !Directory.Exists(containerDir))
        {
            HasManifestNote = true;
            ManifestNote = Localization.Strings.Get("Status_TargetUnreachable");
            return;
        }

        var manifestPath = TargetMetadataPaths.ManifestPath(t.Path, t.IsSingleArchive, encrypted);
        if (!File.Exists(manifestPath))
        {
            HasManifestNote = true;
            ManifestNote = Localization.Strings.Get("Status_NoManifestYet");
            return;
        }

        // Checked after the file's existence, so a missing manifest is reported ahead of a missing
        // password.
        if (encrypted && string.IsNullOrEmpty(pwd))
        {
            HasManifestNote = true;
            ManifestNote = Localization.Strings.Get("Status_PasswordMissing");
            return;
        }

        try
        {
            var store = new ManifestStore(t.Path, t.IsSingleArchive, spec.Encryption, pwd);
            // A null result means the manifest could not be read; the note then depends on whether
            // it is encrypted.
            var manifest = await Task.Run(() => store.LoadAsync(ct), ct).ConfigureAwait(true);
            if (manifest is null)
            {
                HasManifestNote = true;
                ManifestNote = encrypted
                    ? Localization.Strings.Get("Status_ManifestEncryptedReadFail")
                    : Localization.Strings.Get("Status_ManifestPlainReadFail");
                return;
            }

            HasManifest = true;
            ManifestEntryCount = manifest.Entries.Count;
            ManifestGeneratedDisplay = manifest.GeneratedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
            // Xxhash3_128 gets a short label; any other algorithm shows its enum name.
            ManifestHashAlgorithm = manifest.HashAlgorithm == HashAlgorithmKind.Xxhash3_128 ? "xxh3-128" : manifest.HashAlgorithm.ToString();
            ManifestSummary = $"{ManifestEntryCount:N0} · {ManifestGeneratedDisplay}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            HasManifestNote = true;
            ManifestNote = Localization.Strings.Get("Status_ManifestLoadError_Prefix") + ex.Message;
        }
    }

    private void ClearManifest()
    {
        HasManifest = false;
        ManifestSummary = "";
        ManifestEntryCount = 0;
        ManifestGeneratedDisplay = "";
        ManifestHashAlgorithm = "";
        HasManifestNote = false;
        ManifestNote = "";
    }

    private void ClearRecycle()
    {
        HasRecycleBin = false;
        RecycleSummary = "";
        HasRecycleNote = false;
        RecycleNote = "";
        RecyclePath = "";
    }

    /// <summary>
    /// Steps by 1024: 1536 bytes gives "1.5 KB", 3 GiB gives "3.00 GB"; zero or negative gives "0
    /// B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes < 1024) return $"{bytes:N0} B";
        if (bytes < 1024L * 1024) return $"{bytes / 1024.0:N1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):N1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):N2} GB";
    }
}
