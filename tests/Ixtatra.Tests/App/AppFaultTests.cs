/*
 * Headless Avalonia tests that each pin one behaviour of the assembled app, driving the main view
 * model, and sometimes the shown main window, against real folders made through Scratch. The Vm
 * helpers start the model, add jobs and targets and run commands, after which manifests and
 * recycle bins are read straight from disk to check what a backup or repair left behind. The App
 * collection keeps these tests from running in parallel with others in that collection.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Ixtatra.App.Localization;
using Ixtatra.App.ViewModels;
using Ixtatra.App.Views;
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Storage;
using Ixtatra.Infrastructure.Manifest;

namespace Ixtatra.Tests.App;

/// <summary>Faults of the joined program, each caught once.</summary>
[Collection("App")]
public sealed class AppFaultTests
{
    [AvaloniaFact]
    public async Task Backup_LeavesASkippedConflictAlone_AfterABackupAndARepair()
    {
        using var s = new Scratch();
        var src = s.Folder("src", ("a.txt", "alpha"), ("report.txt", "source"));
        var dst = s.Folder("dst", ("report.txt", "target"));
        var report = Path.Combine(dst, "report.txt");
        // Dating the target copy an hour ahead makes report.txt a conflict, which SkipConflicts
        // must leave untouched on both backups.
        File.SetLastWriteTimeUtc(report, DateTime.UtcNow.AddHours(1));
        var vm = await Vm.StartAsync();
        Vm.AddJob(vm, src).ConflictPolicy = ConflictPolicy.SkipConflicts;
        var t = Vm.AddTarget(vm, dst);

        await Vm.RunAsync(vm, vm.RunBackupCommand);
        await Vm.RunAsync(vm, vm.RunBackupCommand);
        Assert.Equal("target", File.ReadAllText(report));

        // A repair records the target's file as it is now.
        File.WriteAllText(report, "target, edited");
        File.SetLastWriteTimeUtc(report, DateTime.UtcNow.AddHours(2));
        await Vm.RunAsync(vm, vm.RepairTargetCommand, t);
        var manifest = await new ManifestStore(dst, false, t.ToTargetSpec().Encryption, null).LoadAsync(default);
        // 14 is the byte length of 'target, edited', so the manifest must hold the size after the
        // repair rather than that of the six-byte 'target'.
        Assert.Equal(14, manifest!.Entries.Single(e => e.RelativePath == "report.txt").Size);
    }

    [AvaloniaFact]
    public async Task Backup_PutsAFileEditedOnTheTarget_IntoTheRecycleBin_AfterARepair()
    {
        using var s = new Scratch();
        var src = s.Folder("src", ("keep.txt", "same"), ("notes.md", "source notes"));
        var dst = s.Folder("dst");
        var vm = await Vm.StartAsync();
        var job = Vm.AddJob(vm, src);
        var t = Vm.AddTarget(vm, dst);
        await Vm.RunAsync(vm, vm.RunBackupCommand);

        var notes = Path.Combine(dst, "notes.md");
        // The target copy is edited by hand and dated ahead before the repair, so the later
        // PreferSource backup must overwrite it and move the edited copy into the recycle bin.
        File.WriteAllText(notes, "edited on the target by hand");
        File.SetLastWriteTimeUtc(notes, DateTime.UtcNow.AddHours(1));
        await Vm.RunAsync(vm, vm.RepairTargetCommand, t);
        var manifest = await new ManifestStore(dst, false, t.ToTargetSpec().Encryption, null).LoadAsync(default);
        Assert.NotEmpty(manifest!.Entries.Single(e => e.RelativePath == "keep.txt").ContentHash);

        job.ConflictPolicy = ConflictPolicy.PreferSource;
        t.RecycleBinEnabled = true;
        await Vm.RunAsync(vm, vm.RunBackupCommand);
        Assert.Equal("source notes", File.ReadAllText(notes));
        // Exactly one notes.md may exist anywhere under the recycle root, and it must hold the
        // hand-edited text.
        var binned = Directory.GetFiles(new RecycleBin(dst).RecycleRoot, "notes.md", SearchOption.AllDirectories);
        Assert.Equal("edited on the target by hand", File.ReadAllText(Assert.Single(binned)));
    }

    [AvaloniaFact]
    public async Task SelectingAJob_LeavesItsFirstTargetSelectedInTheTargetList()
    {
        using var s = new Scratch();
        var (vm, window) = await AppJobTests.ShowMainAsync();
        var first = Vm.AddJob(vm, s.Folder("a"));
        Vm.AddTarget(vm, s.Folder("t1"));
        Vm.AddJob(vm, s.Folder("b"));
        Vm.AddTarget(vm, s.Folder("t2"));
        // Switching to the second tab and waiting lets its controls bind before the selection
        // changes are checked.
        window.GetLogicalDescendants().OfType<TabControl>().First().SelectedIndex = 1;
        await Task.Delay(200);

        vm.SelectedJob = first;
        Assert.Same(first.Targets[0], vm.SelectedTarget);
        // Duplicating changes the selected job too, and the selected target must follow to the new
        // job's first target with removal enabled.
        vm.DuplicateJobCommand.Execute(null);
        Assert.Same(vm.SelectedJob!.Targets[0], vm.SelectedTarget);
        Assert.True(vm.RemoveTargetCommand.CanExecute(null));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ClearingANumberField_KeepsTheValue_WithoutAnError()
    {
        using var s = new Scratch();
        var (vm, window) = await AppJobTests.ShowMainAsync();
        var job = Vm.AddJob(vm, s.Folder("a"));
        await Task.Delay(200);
        // The first NumericUpDown in the window is taken to be the job's time tolerance field.
        var tolerance = window.GetLogicalDescendants().OfType<NumericUpDown>().First();

        // Clearing the field must neither raise a validation error nor overwrite the job's value
        // of 2, and a later 7 must still reach the job.
        tolerance.Value = null;
        Assert.False(DataValidationErrors.GetHasErrors(tolerance));
        Assert.Equal(2, job.MTimeToleranceSeconds);
        tolerance.Value = 7;
        Assert.Equal(7, job.MTimeToleranceSeconds);
        window.Close();
    }

    [AvaloniaFact]
    public async Task DeleteConfirm_CountsTheRestFromTheTotal()
    {
        var owner = new Window();
        owner.Show();
        var samples = Enumerable.Range(0, 50).Select(i => $"f{i}.txt").ToList();
        // The dialog task is discarded and the test polls until the window owns the dialog. The
        // expected 901 is the total of 909 less eight, so the remainder is counted from the total
        // rather than from the 50 names passed.
        _ = DeleteConfirmDialog.ShowAsync(owner, samples, 909, recycleMode: true);
        await Vm.UntilAsync(() => owner.OwnedWindows.OfType<DeleteConfirmDialog>().Any());
        var more = owner.OwnedWindows.OfType<DeleteConfirmDialog>().Single().FindControl<TextBlock>("MoreText")!;
        Assert.Equal(Strings.Format("DeleteConfirm_MoreFormat", 901), more.Text);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task Backup_WithRemovalsToConfirm_EndsWithAnError_WhenTheTargetIsUnreachable()
    {
        using var s = new Scratch();
        // A file stands where the target's parent folder should be, so the target path cannot be
        // created or read.
        var blocker = Path.Combine(s.Folder("files", ("blocker", "a file, not a folder")), "blocker");
        var (vm, window) = await AppJobTests.ShowMainAsync();
        Vm.AddJob(vm, s.Folder("src", ("a.txt", "alpha")), OnlyOnTargetPolicy.Remove);
        Vm.AddTarget(vm, Path.Combine(blocker, "t"));

        await Vm.RunAsync(vm, vm.RunBackupCommand);
        // The backup must end with an error naming the unreachable target path.
        Assert.Contains(Path.Combine(blocker, "t"), vm.BackupError);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Status_ShowsNoNoteOfTheOldTarget_WhenTheSelectionChangesDuringItsLoad()
    {
        using var s = new Scratch();
        var vm = await Vm.StartAsync();
        Vm.AddJob(vm, s.Folder("src", ("a.txt", "alpha")));
        var target = Vm.AddTarget(vm, s.Folder("dst"));
        target.RecycleBinEnabled = true;
        await Vm.RunAsync(vm, vm.RunBackupCommand);

        // The target is deselected just as its manifest, then its recycle bin, starts to load.
        foreach (var property in new[] { nameof(StatusViewModel.HasManifest), nameof(StatusViewModel.RecyclePath) })
        {
            // Each pass reselects the target and reloads once, so its status is loaded before the
            // reload that is interrupted.
            vm.SelectedTarget = target;
            await vm.Status.ReloadAsync();
            // The handler unhooks itself on the first change of the chosen property, so the
            // deselection happens once, in the middle of that reload.
            void Deselect(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName != property) return;
                vm.Status.PropertyChanged -= Deselect;
                vm.SelectedTarget = null;
            }
            vm.Status.PropertyChanged += Deselect;
            await vm.Status.ReloadAsync();
            // No manifest or recycle note of the deselected target may remain after the reload;
            // the message shows whichever note did.
            Assert.False(vm.Status.HasManifestNote || vm.Status.HasRecycleNote, vm.Status.ManifestNote + vm.Status.RecycleNote);
        }
    }
}
