/*
 * Round-trips job collections and app settings through JSON files in a temporary directory created
 * per test instance and deleted in Dispose. TwoJobs builds a collection rich enough that strict
 * equivalence reaches nested records: both AES modes, a plain target with a recycle bin, a
 * per-target compression override, an exclusion rule and three different target-only policies. The
 * tests also pin the fallbacks: a missing file yields an empty or default result, and unreadable
 * JSON gives default settings instead of an error.
 */
using System.Text.RegularExpressions;
using Ixtatra.Core.Configuration;
using Ixtatra.Infrastructure.Configuration;

namespace Ixtatra.Tests.Configuration;

public sealed class JobsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own fresh directory and
    /// no files are shared between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixtatra-cfg-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>
    /// RememberPassword is set to true, so the save test can confirm the flag persists while no
    /// password value is written.
    /// </summary>
    private static TargetSpec Target(EncryptionMode mode, string path, RecycleBinSettings? bin = null) =>
        new(Guid.NewGuid(), path, new EncryptionSettings(mode, EncryptionDefaults.DefaultExtensionFor(mode), 256),
            RememberPassword: true, TargetSystemType.Usb, 512, -1, 0, -1, bin, Name: "t " + mode);

    private static JobCollection TwoJobs() => new()
    {
        Jobs =
        [
            new BackupProfile(Guid.NewGuid(), "Photos", ["/src/photos"],
                [Target(EncryptionMode.ZipPerFileAes256, "/t/aes") with { Compression = new(CompressionAlgorithm.Deflate, 9) },
                 Target(EncryptionMode.None, "/t/plain", new RecycleBinSettings(true, 30))],
                new ComparisonRule(ComparisonMode.SizeAndModifiedTime, TimeSpan.FromSeconds(2)),
                ConflictPolicy.AlwaysAsk, false, 6, OnlyOnTargetPolicy.Remove)
            {
                Exclusions = [new ExclusionRule(ExclusionKind.GlobPattern, "*.tmp", true)],
            },
            new BackupProfile(Guid.NewGuid(), "Docs", ["/src/docs"],
                [Target(EncryptionMode.SingleArchive7zAes256, "/t/docs.zip")],
                new ComparisonRule(ComparisonMode.SizeOnly, TimeSpan.Zero),
                ConflictPolicy.PreferNewer, false, 0, OnlyOnTargetPolicy.Restore),
        ],
    };

    [Fact]
    public async Task SavedJobsLoadBackEqualWithoutPasswords()
    {
        // The sub folder does not exist yet, so saving must create missing parent directories.
        var path = Path.Combine(_dir, "sub", "jobs.json");
        var store = new JobsStore(path);
        var jobs = TwoJobs();

        await store.SaveAsync(jobs, Ct);
        // A second store instance reads from disk, so the comparison cannot be satisfied by state
        // cached in the first one.
        var loaded = await new JobsStore(path).LoadAsync(Ct);

        Assert.Equivalent(jobs, loaded, strict: true);
        // Collects every JSON property name containing Password; only the RememberPassword flag
        // may appear in the saved file.
        var names = Regex.Matches(await File.ReadAllTextAsync(path, Ct), "\"(\\w*Password\\w*)\"\\s*:").Select(m => m.Groups[1].Value);
        Assert.All(names, n => Assert.Equal("RememberPassword", n));
    }

    [Fact]
    public async Task ExportedJobsImportEqual()
    {
        var store = new JobsStore(Path.Combine(_dir, "jobs.json"));
        var file = Path.Combine(_dir, "export.json");
        var jobs = TwoJobs();

        // Export writes to a separate file, and import through the same store must rebuild an
        // equal collection.
        await store.ExportAsync(jobs, file, Ct);

        Assert.Equivalent(jobs, await store.ImportAsync(file, Ct), strict: true);
    }

    [Fact]
    public async Task MissingFilesLoadAsNoJobsAndDefaultSettings()
    {
        // A missing jobs file yields an empty job list rather than an exception, and a missing
        // settings file yields AppSettings.Default.
        Assert.Empty((await new JobsStore(Path.Combine(_dir, "none.json")).LoadAsync(Ct)).Jobs);
        Assert.Equivalent(AppSettings.Default, await new AppSettingsStore(Path.Combine(_dir, "none.json")).LoadAsync(Ct), strict: true);
    }

    [Fact]
    public async Task SettingsRoundTripAndUnreadableFileGivesDefaults()
    {
        var path = Path.Combine(_dir, "settings.json");
        var store = new AppSettingsStore(path);
        var settings = new AppSettings(VaultKind.MasterPassword, LanguageSetting.German, true, "1.0.0")
        {
            GlobalExclusions = [new ExclusionRule(ExclusionKind.Regex, "^cache/", false)],
        };

        await store.SaveAsync(settings, Ct);
        Assert.Equivalent(settings, await store.LoadAsync(Ct), strict: true);

        // Corrupt JSON at the same path makes LoadAsync return the defaults instead of throwing.
        await File.WriteAllTextAsync(path, "{ not json", Ct);
        Assert.Equivalent(AppSettings.Default, await store.LoadAsync(Ct), strict: true);
    }
}
