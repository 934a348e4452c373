/*
 * Tests two target maintenance tools. LegacyExtensionMigrator finds per-file archives whose
 * extension differs from the configured one, reports whether each opens with the given password,
 * and renames them. PlainDuplicateCleanup finds unencrypted files sitting beside an archive of the
 * same name and deletes them, leaving the archives in place.
 */
using Ixtatra.Core.Configuration;
using Ixtatra.Infrastructure.Scanning;
using Ixtatra.Infrastructure.Storage;

namespace Ixtatra.Tests.Storage;

public sealed class TargetMaintenanceTests : StorageTestBase
{
    [Fact]
    public async Task LegacyProbe_CountsOtherExtensions_AndRenamesOnlyWhenAllOpen()
    {
        var compression = new CompressionSettings(CompressionAlgorithm.Deflate, 6);
        // Same mode and password as the current sink, but the ".zip" extension makes these two
        // files legacy against ".zaes".
        var legacy = Factory.CreateTargetSink(Target, Enc(EncryptionMode.ZipPerFileAes256, ".zip"), "pw", 4096, compression);
        await WriteAsync(legacy, "a.txt", "A", Time1);
        await WriteAsync(legacy, "sub/b.txt", "B", Time1);
        var current = Factory.CreateTargetSink(Target, Enc(EncryptionMode.ZipPerFileAes256, ".zaes"), "pw", 4096, compression);
        await WriteAsync(current, "c.txt", "C", Time1);
        // Neither this plain file nor "c.txt" with the current extension is counted; the total of
        // two shows both are ignored.
        await File.WriteAllTextAsync(Path.Combine(Target, "notes.txt"), "plain file", Ct);

        var probe = await new LegacyExtensionMigrator(Target, ".zaes", "pw").ProbeAsync(Ct);
        Assert.True(probe.HasAny);
        Assert.Equal(2, probe.TotalFiles);
        Assert.Equal(2, probe.CountsByExtension[".zip"]);
        Assert.True(probe.AllRenameSafe);
        // With a wrong or missing password, the archives cannot be proven readable, so a rename is
        // not reported as safe.
        Assert.False((await new LegacyExtensionMigrator(Target, ".zaes", "wrong").ProbeAsync(Ct)).AllRenameSafe);
        Assert.False((await new LegacyExtensionMigrator(Target, ".zaes", null).ProbeAsync(Ct)).AllRenameSafe);
        // A rename with a wrong password reports both files as failures instead of throwing.
        Assert.Equal(2, (await new LegacyExtensionMigrator(Target, ".zaes", "wrong").RenameAllAsync(Ct)).Failures.Count);

        var renamed = await new LegacyExtensionMigrator(Target, ".zaes", "pw").RenameAllAsync(Ct);
        Assert.Equal(2, renamed.Renamed);
        Assert.Empty(renamed.Failures);
        // After renaming, a new probe finds nothing legacy, and the file in the subfolder reads
        // back under the new extension.
        Assert.False((await new LegacyExtensionMigrator(Target, ".zaes", "pw").ProbeAsync(Ct)).HasAny);
        var source = Factory.CreateTargetSource(Target, Enc(EncryptionMode.ZipPerFileAes256, ".zaes"), "pw");
        Assert.Equal("B", await ReadTextAsync(source, "sub/b.txt"));
    }

    [Fact]
    public async Task PlainDuplicates_BesideTheirOwnArchive_AreFoundAndDeleted()
    {
        var sink = Factory.CreateTargetSink(Target, Enc(EncryptionMode.ZipPerFileAes256, ".zaes"), "pw", 4096);
        await WriteAsync(sink, "dir/a.txt", "A", Time1);
        await WriteAsync(sink, "b.txt", "B", Time1);
        // This plain copy sits beside its own archive "dir/a.txt.zaes", so it is a duplicate.
        await File.WriteAllTextAsync(Path.Combine(Target, "dir", "a.txt"), "plain A", Ct);
        await File.WriteAllTextAsync(Path.Combine(Target, "lonely.txt"), "no archive", Ct);
        // The copied archive holds "b.txt" but is named "x.txt.zaes". Since "x.txt" beside it is
        // not reported, the scan matches the name inside the archive, not only file names.
        File.Copy(sink.MapTargetPath("b.txt"), Path.Combine(Target, "x.txt.zaes"));
        await File.WriteAllTextAsync(Path.Combine(Target, "x.txt"), "archive holds another name", Ct);

        var cleanup = new PlainDuplicateCleanup(new FileSystemScanner());
        var found = await cleanup.ScanAsync(Target, ".zaes", Ct);
        Assert.Equal(["dir/a.txt"], found.Select(f => f.RelativePath));

        var report = await cleanup.DeleteAsync(found, Ct);
        Assert.Equal(1, report.Deleted);
        // The 7 freed bytes are the length of "plain A".
        Assert.Equal(7, report.FreedBytes);
        Assert.Empty(report.Failures);
        Assert.False(File.Exists(Path.Combine(Target, "dir", "a.txt")));
        // Deleting the plain duplicate leaves its archive in place.
        Assert.True(File.Exists(sink.MapTargetPath("dir/a.txt")));
        Assert.True(File.Exists(Path.Combine(Target, "lonely.txt")));
    }
}
