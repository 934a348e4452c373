using Avalonia.Headless.XUnit;
using Ixtatra.Core.Configuration;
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
        Assert.Equal(14, manifest!.Entries.Single(e => e.RelativePath == "report.txt").Size);
    }
}
