/*
 * Headless Avalonia tests that drive the program's numbered jobs end to end through its
 * view-models and windows. Each test opens a Scratch folder that points XDG_CONFIG_HOME at its own
 * config folder. It then builds a MainWindowViewModel, either bare through Vm.StartAsync or inside
 * a shown MainWindow through ShowMainAsync, and drives it with commands and editor properties.
 * Dialogs are answered by polling the main window's OwnedWindows and raising Click on their
 * buttons. Because commands run asynchronously, each step waits with Vm.RunAsync, IdleAsync or
 * UntilAsync before checking files on disk, stores reloaded from them, or view-model state.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CommunityToolkit.Mvvm.Input;
using Ixtatra.App.ViewModels;
using Ixtatra.App.Views;
using Ixtatra.Core;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Coordination;
using Ixtatra.Core.History;
using Ixtatra.Core.Storage;
using Ixtatra.Infrastructure.Configuration;
using Ixtatra.Infrastructure.Manifest;

namespace Ixtatra.Tests.App;

/// <summary>One test per job of the program, driven through the view-models as the program joins them.</summary>
[Collection("App")]
public sealed class AppJobTests
{
    /// <summary>
    /// Reads the settings file fresh on each call, so assertions see what was written to disk
    /// rather than any in-memory copy.
    /// </summary>
    private static Task<AppSettings> Settings() => new AppSettingsStore(AppPaths.AppSettingsPath).LoadAsync();

    /// <summary>
    /// The cast throws InvalidCastException for any command that is not an IAsyncRelayCommand.
    /// Awaiting ExecuteAsync resumes the test only after the command's work has finished, unlike
    /// ICommand.Execute, which returns at once.
    /// </summary>
    private static Task ExecAsync(System.Windows.Input.ICommand command, object? parameter = null) =>
        ((IAsyncRelayCommand)command).ExecuteAsync(parameter);

    /// <summary>Opens the main window as the program does; on a first start closes What's New.</summary>
    internal static async Task<(MainWindowViewModel Vm, MainWindow Window)> ShowMainAsync(bool firstStart = true)
    {
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        if (firstStart)
        {
            // On a first start, What's New opens as a window owned by the main window. This poll
            // gives it up to UntilAsync's 20-second limit to appear before Single is called on it.
            await Vm.UntilAsync(() => window.OwnedWindows.OfType<WhatsNewWindow>().Any());
            window.OwnedWindows.OfType<WhatsNewWindow>().Single().Close();
            // The settings file existing marks that the first start has saved its settings. The
            // fixed 300 ms pause follows before the caller starts driving the view-model.
            await Vm.UntilAsync(() => File.Exists(AppPaths.AppSettingsPath));
            await Task.Delay(300);
        }
        return (vm, window);
    }

    /// <summary>Answers the next password prompt of <paramref name="owner"/> with OK.</summary>
    private static async Task AnswerPasswordAsync(Window owner, string password)
    {
        // Waits up to 20 seconds for the prompt, so callers can start the command that raises it
        // without awaiting that command first.
        await Vm.UntilAsync(() => owner.OwnedWindows.OfType<PasswordPromptWindow>().Any());
        var prompt = owner.OwnedWindows.OfType<PasswordPromptWindow>().Single();
        // Both boxes get the same text, so the prompt is answered whether it reads one entry or
        // compares the two.
        prompt.FindControl<TextBox>("Pw1")!.Text = password;
        prompt.FindControl<TextBox>("Pw2")!.Text = password;
        // Raising the routed Click event directly stands in for pointer input, which the headless
        // platform does not need.
        prompt.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waiting until this prompt is no longer owned matters for back-to-back calls: otherwise
        // the next call could find this prompt again, or Single would throw with two prompts open.
        await Vm.UntilAsync(() => !owner.OwnedWindows.Contains(prompt));
    }

    [AvaloniaFact] // job 1
    public async Task Start_ShowsWhatsNewOncePerVersion()
    {
        // Disposing at the end of the test restores XDG_CONFIG_HOME and deletes the scratch tree,
        // settings file included.
        using var s = new Scratch();
        var (_, first) = await ShowMainAsync();
        // The first start records the running VersionInfo.Version as LastSeenVersion, and that
        // value is what suppresses What's New on the next start.
        Assert.Equal(VersionInfo.Version, (await Settings()).LastSeenVersion);
        first.Close();

        // firstStart: false skips the wait for What's New. The 500 ms delay gives the window time
        // to appear if it were going to, so the empty check means something.
        var (_, second) = await ShowMainAsync(firstStart: false);
        await Task.Delay(500);
        Assert.Empty(second.OwnedWindows.OfType<WhatsNewWindow>());
        second.Close();
    }

    [AvaloniaFact] // job 2
    public async Task Jobs_EditedDuplicatedDeletedAndSaved_LoadAtStart()
    {
        using var s = new Scratch();
        var src = s.Folder("src");
        var vm = await Vm.StartAsync();
        var job = Vm.AddJob(vm, src, OnlyOnTargetPolicy.Restore);
        job.Name = "Docs";
        job.ComparisonMode = ComparisonMode.SizeOnly;
        job.MTimeToleranceSeconds = 5;
        job.ConflictPolicy = ConflictPolicy.PreferSource;
        // One edited job plus a duplicate and a new one make three. The delete command removes one
        // of them, leaving the two counted below.
        vm.DuplicateJobCommand.Execute(null);
        vm.NewJobCommand.Execute(null);
        vm.DeleteJobCommand.Execute(null);
        Assert.Equal(2, vm.Jobs.Count);
        Assert.True(vm.HasUnsavedChanges);

        await ExecAsync(vm.SaveJobsCommand);
        Assert.False(vm.HasUnsavedChanges);

        // A second view-model reads the jobs only from the saved file, so every field checked
        // below made the round trip through disk.
        var again = await Vm.StartAsync();
        Assert.Equal(2, again.Jobs.Count);
        var loaded = again.Jobs[0];
        Assert.Equal(("Docs", src, ComparisonMode.SizeOnly, 5.0, ConflictPolicy.PreferSource, OnlyOnTargetPolicy.Restore),
            (loaded.Name, loaded.SourcePath, loaded.ComparisonMode, loaded.MTimeToleranceSeconds, loaded.ConflictPolicy, loaded.OnlyOnTargetPolicy));
        // The duplicate must receive its own Id rather than share the original's.
        Assert.NotEqual(loaded.Id, again.Jobs[1].Id);
        // After loading, the selection properties bound to the option lists are set from the
        // loaded policies, not left null.
        Assert.NotNull(loaded.SelectedConflictOption);
        Assert.NotNull(loaded.SelectedOnlyOnTargetOption);

        // The size-and-time entry of the comparison list sets that mode.
        loaded.SelectedComparisonOption = loaded.ComparisonOptions.Single(o =>
            o.Label == Ixtatra.App.Localization.Strings.Get("Compare_SizeMtime_Label"));
        Assert.Equal(ComparisonMode.SizeAndModifiedTime, loaded.ComparisonMode);

        // An unreadable jobs file is reported at start.
        File.WriteAllText(AppPaths.JobsPath, "{ not json");
        var broken = await Vm.StartAsync();
        // Loading the broken file yields no jobs and the localized error status instead of an
        // exception escaping StartAsync.
        Assert.Equal((0, Ixtatra.App.Localization.Strings.Get("StatusBar_Error")), (broken.Jobs.Count, broken.StatusText));
    }

    [AvaloniaFact] // job 4
    public async Task Targets_EveryFieldIsSavedAndTheEffectiveTuningShown()
    {
        using var s = new Scratch();
        var vm = await Vm.StartAsync();
        Vm.AddJob(vm, s.Folder("src"));
        var t = Vm.AddTarget(vm, s.Folder("dst"), EncryptionMode.ZipPerFileAes256, "pw");
        t.AesKeySize = 128;
        t.SystemType = TargetSystemType.Usb;
        t.ParallelismOverride = 3;
        t.RecycleBinEnabled = true;
        t.RecycleRetentionDays = 7;
        t.CompressionLevel = 9;
        // A second target is added and then removed by the remove command, which must act on the
        // newly selected one, because t is read back below as the only target.
        Vm.AddTarget(vm, s.Folder("other"));
        vm.RemoveTargetCommand.Execute(null);
        // An explicit ParallelismOverride of 3 becomes the effective value, and an explicit Usb
        // system type is what ResolvedSystemType reports.
        Assert.Equal(3, t.EffectiveParallelism);
        Assert.Equal(TargetSystemType.Usb, t.ResolvedSystemType);
        Assert.Equal(".zaes", t.EncryptionExtension);
        await ExecAsync(vm.SaveJobsCommand);

        var loaded = (await Vm.StartAsync()).Jobs.Single().Targets.Single();
        Assert.Equal((EncryptionMode.ZipPerFileAes256, 128, TargetSystemType.Usb, 3, true, 7, 9),
            (loaded.EncryptionMode, loaded.AesKeySize, loaded.SystemType, loaded.ParallelismOverride,
             loaded.RecycleBinEnabled, loaded.RecycleRetentionDays, loaded.CompressionLevel));
        // RememberPassword was left unset, so the reload must not bring the password back.
        Assert.Equal("", loaded.Password); // not remembered
    }

    [AvaloniaFact] // jobs 11, 5, 14
    public async Task Backup_PerFileTargets_InParallel_WriteFilesHistoryAndManifest()
    {
        using var s = new Scratch();
        var src = s.Folder("src", ("a.txt", "alpha"), ("sub/b.txt", "beta"));
        var vm = await Vm.StartAsync();
        Vm.AddJob(vm, src);
        // Three targets cover plain copies with a recycle bin, per-file zips without a password,
        // and per-file AES archives with one.
        var plain = Vm.AddTarget(vm, s.Folder("plain"));
        plain.RecycleBinEnabled = true;
        var zip = Vm.AddTarget(vm, s.Folder("zip"), EncryptionMode.ZipNoPassword);
        var aes = Vm.AddTarget(vm, s.Folder("aes"), EncryptionMode.ZipPerFileAes256, "secret");

        await Vm.RunAsync(vm, vm.RunBackupCommand);

        Assert.Equal("", vm.BackupError);
        Assert.Empty(vm.Failures);
        // The plain target mirrors the source layout, so sub/b.txt keeps its subfolder and its
        // text.
        Assert.Equal("beta", File.ReadAllText(Path.Combine(plain.Path, "sub", "b.txt")));
        // Per-file modes keep the relative path and append an extension: .zip for the passwordless
        // zip and .zaes for the AES archive.
        Assert.True(File.Exists(Path.Combine(zip.Path, "a.txt.zip")));
        Assert.True(File.Exists(Path.Combine(aes.Path, "sub", "b.txt.zaes")));
        Assert.All(vm.TargetDiffs, g => Assert.Equal(2, g.Rows.DoneCount));
        foreach (var t in new[] { plain, zip, aes })
        {
            // Each target, whatever its mode, gets exactly one successful history entry and a
            // manifest of both files. The manifest is read with the target's own encryption
            // settings and with a password only where the target needs one.
            var history = await new RunHistoryStore(TargetMetadataPaths.RunHistoryPath(t.Path, false)).LoadAsync(default);
            Assert.Equal(RunStatus.Success, history.Single().Status);
            var manifest = await new ManifestStore(t.Path, false, t.ToTargetSpec().Encryption, t.NeedsPassword ? t.Password : null).LoadAsync(default);
            Assert.Equal(2, manifest!.Entries.Count);
        }

        // A changed file is replaced; the old copy goes to the plain target's recycle bin.
        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha, longer");
        // The content length and the timestamp both change, one minute ahead, so the file differs
        // from the backed-up copy by either measure.
        File.SetLastWriteTimeUtc(Path.Combine(src, "a.txt"), DateTime.UtcNow.AddMinutes(1));
        await Vm.RunAsync(vm, vm.RunBackupCommand);
        Assert.Equal("alpha, longer", File.ReadAllText(Path.Combine(plain.Path, "a.txt")));
        // The single file in the plain target's bin is the a.txt copy that the second backup
        // replaced.
        Assert.Equal(1, (await new RecycleBin(plain.Path).GetSummaryAsync(default)).FileCount);

        // job 5: files under another extension are reported and renamed to the chosen one.
        aes.EncryptionExtension = ".zenc";
        await Vm.UntilAsync(() => aes.CanRenameLegacy);
        Assert.Equal(2, aes.LegacyTotalCount);
        await ExecAsync(aes.RenameLegacyCommand);
        Assert.True(File.Exists(Path.Combine(aes.Path, "a.txt.zenc")));

        // job 14: a plain file left beside its per-file archive is removed.
        File.WriteAllText(Path.Combine(zip.Path, "a.txt"), "alpha");
        await Vm.RunAsync(vm, vm.CleanupCommand);
        Assert.False(File.Exists(Path.Combine(zip.Path, "a.txt")));
        Assert.True(File.Exists(Path.Combine(zip.Path, "a.txt.zip")));
    }

    [AvaloniaFact] // jobs 6, 7, 8, 10
    public async Task Simulate_ShowsOneGridPerTarget_AndItsFiltersExclusionsAndRepairWork()
    {
        using var s = new Scratch();
        var src = s.Folder("src", ("a.txt", "alpha"), ("sub/b.txt", "beta"), ("c.log", "log"));
        var dst = s.Folder("dst", ("c.log", "log"));
        // Copying the source timestamp onto the target's c.log makes size and time equal, so c.log
        // comes out Unchanged while a.txt is copied.
        File.SetLastWriteTimeUtc(Path.Combine(dst, "c.log"), File.GetLastWriteTimeUtc(Path.Combine(src, "c.log")));
        var vm = await Vm.StartAsync();
        var job = Vm.AddJob(vm, src);
        Vm.AddTarget(vm, dst);
        Vm.AddTarget(vm, s.Folder("zip"), EncryptionMode.ZipNoPassword);

        await Vm.RunAsync(vm, vm.SimulateCommand);
        Assert.Equal(2, vm.TargetDiffs.Count);
        var grid = vm.TargetDiffs[0];
        Assert.Equal(DiffAction.CopyToTarget, Vm.Row(grid, "a.txt").Action);
        Assert.Equal(DiffAction.Unchanged, Vm.Row(grid, "c.log").Action);
        // The zip target starts empty, so every row of its grid is a copy.
        Assert.All(vm.TargetDiffs[1].Rows.AllItems, r => Assert.Equal(DiffAction.CopyToTarget, r.Action));
        // A reuse hint is shown after the simulation, and ForceRescan clears it.
        Assert.True(vm.HasReuseHint);
        vm.ForceRescanCommand.Execute(null);
        Assert.False(vm.HasReuseHint);

        // job 8: action chip, path filter, clear.
        var rows = grid.Rows;
        // The to-target filter keeps a.txt and sub/b.txt and hides the unchanged c.log, leaving 2
        // of the 3 rows.
        rows.SetActionFilterCommand.Execute(nameof(DiffActionFilter.ToTarget));
        Assert.Equal(2, rows.VisibleCount);
        rows.ClearFiltersCommand.Execute(null);
        // The path filter is applied asynchronously, hence the polls. "sub" matches only
        // sub/b.txt, and clearing the filters shows all 3 rows again.
        rows.PathFilter = "sub";
        await Vm.UntilAsync(() => rows.VisibleCount == 1);
        rows.ClearFiltersCommand.Execute(null);
        await Vm.UntilAsync(() => rows.VisibleCount == 3);

        // job 7: repairing the target's manifest scans it physically and writes the manifest.
        await Vm.RunAsync(vm, vm.RepairTargetCommand, grid);
        var manifest = await new ManifestStore(dst, false, job.Targets[0].ToTargetSpec().Encryption, null).LoadAsync(default);
        Assert.Contains(manifest!.Entries, e => e.RelativePath == "c.log");

        // job 10: excluding a file from its row re-simulates with the rule.
        vm.ExcludeFileCommand.Execute(Vm.Row(vm.TargetDiffs[0], "a.txt"));
        Assert.Contains(job.Exclusions, e => e.Pattern == "a.txt");
        await Vm.IdleAsync(vm);
        Assert.Equal(DiffAction.Excluded, Vm.Row(vm.TargetDiffs[0], "a.txt").Action);
    }

    [AvaloniaFact] // job 11: delete confirmation and conflict dialog
    public async Task Backup_AsksToConfirmRemovals_AndAsksForConflicts()
    {
        using var s = new Scratch();
        var src = s.Folder("src", ("c.txt", "source"));
        var dst = s.Folder("dst", ("c.txt", "target!"), ("old.txt", "only on target"));
        // The target's c.txt has other content and is an hour newer, which under AlwaysAsk makes
        // it a question for the user.
        File.SetLastWriteTimeUtc(Path.Combine(dst, "c.txt"), DateTime.UtcNow.AddHours(1));
        var (vm, window) = await ShowMainAsync();
        // Remove applies to old.txt, which exists only on the target, so the backup first asks to
        // confirm the removal.
        var job = Vm.AddJob(vm, src, OnlyOnTargetPolicy.Remove);
        job.ConflictPolicy = ConflictPolicy.AlwaysAsk;
        Vm.AddTarget(vm, dst).RecycleBinEnabled = true;

        // Execute is not awaited, because the run stays blocked on the dialogs that the test
        // answers below.
        vm.RunBackupCommand.Execute(null);
        await Vm.UntilAsync(() => window.OwnedWindows.OfType<DeleteConfirmDialog>().Any());
        window.OwnedWindows.OfType<DeleteConfirmDialog>().Single().FindControl<Button>("ConfirmButton")!
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Vm.UntilAsync(() => window.OwnedWindows.OfType<ConflictDialog>().Any());
        // The source button is found by its localized caption among the dialog's logical
        // descendants.
        window.OwnedWindows.OfType<ConflictDialog>().Single().GetLogicalDescendants().OfType<Button>()
            .First(b => Equals(b.Content, Ixtatra.App.Localization.Strings.Get("Conflict_BtnUseSource")))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Vm.IdleAsync(vm);

        Assert.Equal("source", File.ReadAllText(Path.Combine(dst, "c.txt")));
        Assert.False(File.Exists(Path.Combine(dst, "old.txt")));
        // With the recycle bin enabled, both the overwritten c.txt and the removed old.txt end up
        // in it, two files in all.
        Assert.Equal(2, (await new RecycleBin(dst).GetSummaryAsync(default)).FileCount);
        window.Close();
    }

    [AvaloniaFact] // job 9
    public async Task Fetch_CopiesATargetOnlyFileBackIntoTheSource()
    {
        using var s = new Scratch();
        var src = s.Folder("src", ("a.txt", "alpha"));
        var vm = await Vm.StartAsync();
        // Restore policy makes a file that exists only on the target a candidate for fetching back
        // into the source.
        Vm.AddJob(vm, src, OnlyOnTargetPolicy.Restore);
        Vm.AddTarget(vm, s.Folder("dst", ("only.txt", "from target")));

        await Vm.RunAsync(vm, vm.SimulateCommand);
        var row = Vm.Row(vm.TargetDiffs.Single(), "only.txt");
        Assert.True(row.CanFetch);
        await row.FetchCommand!.ExecuteAsync(null);

        Assert.Equal("from target", File.ReadAllText(Path.Combine(src, "only.txt")));
        // After the fetch the file exists in both places, so the row no longer offers a fetch.
        Assert.False(row.CanFetch);
    }

    [AvaloniaFact] // jobs 12, 13, 15
    public async Task Archives_BackedUpRestoredAndShownInStatus()
    {
        using var s = new Scratch();
        var src = s.Folder("src", ("a.txt", "alpha"), ("sub/b.txt", "beta"));
        var vm = await Vm.StartAsync();
        Vm.AddJob(vm, src);
        // Single-archive modes take a file path rather than a folder, under an arc folder that is
        // not created beforehand.
        var archive = Vm.AddTarget(vm, Path.Combine(s.Root, "arc", "plain.zip"), EncryptionMode.SingleArchive7zLite);
        var aesArchive = Vm.AddTarget(vm, Path.Combine(s.Root, "arc", "aes.zip"), EncryptionMode.SingleArchive7zAes256, "secret");
        var perFile = Vm.AddTarget(vm, s.Folder("zip"), EncryptionMode.ZipNoPassword);
        perFile.RecycleBinEnabled = true;

        await Vm.RunAsync(vm, vm.RunBackupCommand);
        Assert.Equal("", vm.BackupError);
        Assert.True(File.Exists(archive.Path) && File.Exists(aesArchive.Path));

        // A second simulation right after the backup finds every file unchanged on all three
        // targets, archives included.
        await Vm.RunAsync(vm, vm.SimulateCommand);
        Assert.All(vm.TargetDiffs.SelectMany(g => g.Rows.AllItems), r => Assert.Equal(DiffAction.Unchanged, r.Action));

        // job 13: full restore from the encrypted archive, incremental from the per-file target.
        foreach (var (from, incremental) in new[] { (aesArchive, false), (perFile, true) })
        {
            // The first six hex digits of each target's Id keep the two restore folders apart.
            var into = s.Folder("restore-" + from.Id.ToString("N")[..6]);
            vm.RestoreFromTarget = from;
            vm.RestoreToPath = into;
            // A full restore comes from the encrypted archive and an incremental one from the
            // per-file target. Both must recreate sub/b.txt in the chosen folder.
            vm.RestoreIncremental = incremental;
            await Vm.RunAsync(vm, vm.RunRestoreCommand);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(into, "sub", "b.txt")));
        }

        // job 15: history, manifest and recycle bin of the selected target; emptying the bin.
        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha, changed");
        File.SetLastWriteTimeUtc(Path.Combine(src, "a.txt"), DateTime.UtcNow.AddMinutes(1));
        vm.ForceRescanCommand.Execute(null); // the simulation above is still reused otherwise
        await Vm.RunAsync(vm, vm.RunBackupCommand);
        vm.SelectedTarget = perFile;
        await vm.Status.ReloadAsync();
        // The per-file target's history now holds three entries, the two backups and the restore.
        // The note strings serve as assertion messages when a check fails.
        Assert.Equal(3, vm.Status.History.Entries.Count); // two backups and a restore
        Assert.True(vm.Status.HasManifest, vm.Status.ManifestNote);
        Assert.Equal(2, vm.Status.ManifestEntryCount);
        Assert.True(vm.Status.HasRecycleBin, vm.Status.RecycleNote);
        // Emptying the bin through the status view-model leaves HasRecycleBin false.
        await vm.Status.EmptyRecycleBinCommand.ExecuteAsync(null);
        Assert.False(vm.Status.HasRecycleBin);
    }

    [AvaloniaFact] // job 16
    public async Task Vault_RememberedPasswordIsStoredOnSaveAndFilledInOnSelect()
    {
        using var s = new Scratch();
        var vm = await Vm.StartAsync();
        // InMemoryOnly is chosen before saving, and the choice itself must reach the settings
        // file, as checked at the end.
        vm.SelectedVaultOption = vm.VaultOptions.Single(o => o.Kind == VaultKind.InMemoryOnly);
        var job = Vm.AddJob(vm, s.Folder("src"));
        var t = Vm.AddTarget(vm, s.Folder("dst"), EncryptionMode.ZipPerFileAes256, "secret");
        t.RememberPassword = true;
        await ExecAsync(vm.SaveJobsCommand);

        // Clearing the password and then selecting another job and this one again makes the editor
        // fill the password from the vault. The fill is asynchronous, hence the poll.
        t.Password = "";
        vm.NewJobCommand.Execute(null);
        vm.SelectedJob = job;
        await Vm.UntilAsync(() => t.Password == "secret");
        Assert.Equal(VaultKind.InMemoryOnly, (await Settings()).Vault);
    }

    [AvaloniaFact] // job 16
    public async Task Vault_MasterPassword_CreatedOnSave_ChangedAndUnlockedAtStart()
    {
        using var s = new Scratch();
        var (vm, window) = await ShowMainAsync();
        vm.SelectedVaultOption = vm.VaultOptions.Single(o => o.Kind == VaultKind.MasterPassword);
        Vm.AddJob(vm, s.Folder("src"));
        var t = Vm.AddTarget(vm, s.Folder("dst"), EncryptionMode.ZipPerFileAes256, "secret");
        t.RememberPassword = true;
        // The save is started without awaiting, because it waits on the master-password prompt
        // that the next line answers.
        var saving = ExecAsync(vm.SaveJobsCommand);
        await AnswerPasswordAsync(window, "first-master");
        await saving;
        Assert.True(File.Exists(AppPaths.MasterVaultPath));

        // Changing the master password asks first for the current one and then for the new one, in
        // that order.
        var changing = vm.ChangeMasterPasswordCommand.ExecuteAsync(null);
        await AnswerPasswordAsync(window, "first-master");
        await AnswerPasswordAsync(window, "second-master");
        await changing;
        window.Close();

        // A new window on the same config finds the vault and prompts for it at start. Only the
        // changed password unlocks it and brings back the target's password.
        var (again, window2) = await ShowMainAsync(firstStart: false);
        await AnswerPasswordAsync(window2, "second-master");
        await Vm.UntilAsync(() => again.Jobs.Single().Targets.Single().Password == "secret");
        window2.Close();
    }

    [AvaloniaFact] // job 17
    public async Task Chrome_AboutAndLogWindowsOpen_TogglesAndLogClearWork()
    {
        using var s = new Scratch();
        var (vm, window) = await ShowMainAsync();

        vm.ShowLogCommand.Execute(null);
        // The About task is discarded rather than awaited, and the test closes the window itself
        // once both windows are open.
        _ = vm.ShowAboutCommand.ExecuteAsync(null);
        await Vm.UntilAsync(() => window.OwnedWindows.OfType<LogWindow>().Any() && window.OwnedWindows.OfType<AboutWindow>().Any());
        window.OwnedWindows.OfType<AboutWindow>().Single().Close();

        vm.ToggleSidebarCommand.Execute(null);
        vm.ToggleSimulatePaneCommand.Execute(null);
        vm.ToggleDiffFilterRowCommand.Execute(null);
        Assert.True(vm.IsSidebarCollapsed && vm.IsSimulatePaneCollapsed && vm.IsDiffFilterRowVisible);
        // The pause gives the toggled filter-row setting time to reach the settings file before it
        // is read back.
        await Task.Delay(300);
        Assert.True((await Settings()).ShowDiffFilterRow);

        vm.NewJobCommand.Execute(null);
        await ExecAsync(vm.SaveJobsCommand);
        // Saving writes at least one log line, so the clear command has something to remove.
        await Vm.UntilAsync(() => vm.LogLines.Count > 0);
        vm.ClearLogCommand.Execute(null);
        Assert.Empty(vm.LogLines);
        window.Close();
    }
}
