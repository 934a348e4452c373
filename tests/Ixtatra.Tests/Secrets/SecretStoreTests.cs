/*
 * Exercises secret stores that map string keys to byte values. Each test instance works in its own
 * temp folder, which Dispose deletes. The master-password tests create a vault, close it, then
 * unlock it again through the static factory methods, so every check after reopening reads what
 * was written to the file rather than what was held in memory. ApplyAsync takes a batch in which a
 * null value removes that key. The last test checks that the platform-dependent factory returns a
 * store that keeps the same batch rules.
 */
using System.Text;
using Ixtatra.Core.Secrets;
using Ixtatra.Infrastructure.Secrets;

namespace Ixtatra.Tests.Secrets;

public sealed class SecretStoreTests : IDisposable
{
    /// <summary>
    /// The "N" format Guid gives each test instance a separate folder, so tests never share a vault
    /// file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ixtatra-vault-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The tests never create these folders themselves, so the store is relied on to create the
    /// missing parents.
    /// </summary>
    private string VaultPath => Path.Combine(_dir, "config", "vault.bin");
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public void Dispose()
    {
        // The guard avoids an exception when a test failed before anything was written; the
        // recursive delete removes the nested vault too.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// The using disposes the store before returning, so a later UnlockAsync can only see what
    /// reached the file.
    /// </summary>
    private async Task CreateWithTwoEntriesAsync(string password)
    {
        using var store = await MasterPasswordSecretStore.CreateAsync(VaultPath, password, Ct);
        await store.ApplyAsync(new Dictionary<string, byte[]?> { ["a"] = Utf8("first-secret"), ["b"] = Utf8("second-secret") }, Ct);
    }

    [Fact]
    public async Task MasterVault_StoresEntries_UnlocksAgain_AndRemovesWithNull()
    {
        await CreateWithTwoEntriesAsync("master-pw-1");

        // The raw bytes are decoded as UTF-8 and searched as text: neither a stored value nor the
        // master password may appear in readable form.
        var file = await File.ReadAllBytesAsync(VaultPath, Ct);
        Assert.DoesNotContain("first-secret", Encoding.UTF8.GetString(file));
        Assert.DoesNotContain("master-pw-1", Encoding.UTF8.GetString(file));

        using (var store = await MasterPasswordSecretStore.UnlockAsync(VaultPath, "master-pw-1", Ct))
        {
            Assert.Equal(Utf8("first-secret"), await store.GetAsync("a", Ct));
            Assert.Equal(Utf8("second-secret"), await store.GetAsync("b", Ct));
            // A key that was never stored reads as null, not as an exception.
            Assert.Null(await store.GetAsync("missing", Ct));
            // The null value removes "a" only; it runs inside the block so the store is disposed
            // before the vault is reopened below.
            await store.ApplyAsync(new Dictionary<string, byte[]?> { ["a"] = null }, Ct);
        }

        using var reopened = await MasterPasswordSecretStore.UnlockAsync(VaultPath, "master-pw-1", Ct);
        Assert.Null(await reopened.GetAsync("a", Ct));
        Assert.Equal(Utf8("second-secret"), await reopened.GetAsync("b", Ct));
    }

    [Fact]
    public async Task MasterVault_WrongPassword_ThrowsUnauthorizedAccess()
    {
        await CreateWithTwoEntriesAsync("master-pw-1");

        // A wrong password must fail in UnlockAsync itself, not later on the first read.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => MasterPasswordSecretStore.UnlockAsync(VaultPath, "master-pw-2", Ct));
    }

    [Fact]
    public async Task ChangeMasterPassword_RefusesOldPassword_KeepsEntries_AndStaysUsable()
    {
        await CreateWithTwoEntriesAsync("old-password");

        using (var store = await MasterPasswordSecretStore.UnlockAsync(VaultPath, "old-password", Ct))
        {
            // The same open instance must keep accepting writes and reads after the password
            // change, and entries written before it must stay readable.
            await store.ChangeMasterPasswordAsync("new-password", Ct);
            await store.ApplyAsync(new Dictionary<string, byte[]?> { ["c"] = Utf8("third-secret") }, Ct);
            Assert.Equal(Utf8("first-secret"), await store.GetAsync("a", Ct));
        }

        // After closing, only the new password opens the vault, and it returns all three entries,
        // old and new.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => MasterPasswordSecretStore.UnlockAsync(VaultPath, "old-password", Ct));
        using var reopened = await MasterPasswordSecretStore.UnlockAsync(VaultPath, "new-password", Ct);
        Assert.Equal(Utf8("first-secret"), await reopened.GetAsync("a", Ct));
        Assert.Equal(Utf8("second-secret"), await reopened.GetAsync("b", Ct));
        Assert.Equal(Utf8("third-secret"), await reopened.GetAsync("c", Ct));
    }

    [Fact]
    public async Task Factory_GivesWorkingStore_MemoryOffWindows()
    {
        // The concrete type is checked only off Windows; on Windows only the behaviour below is
        // tested.
        ISecretStore store = SecretStoreFactory.CreateDpapiOrMemory(VaultPath);
        if (!OperatingSystem.IsWindows())
            Assert.IsType<MemorySecretStore>(store);

        await store.ApplyAsync(new Dictionary<string, byte[]?> { ["a"] = Utf8("one"), ["b"] = Utf8("two") }, Ct);
        // The second batch removes "a" and leaves "b" untouched.
        await store.ApplyAsync(new Dictionary<string, byte[]?> { ["a"] = null }, Ct);

        Assert.Null(await store.GetAsync("a", Ct));
        Assert.Equal(Utf8("two"), await store.GetAsync("b", Ct));
    }
}
