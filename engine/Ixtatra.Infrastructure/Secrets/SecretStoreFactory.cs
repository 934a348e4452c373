using Ixtatra.Core.Secrets;

namespace Ixtatra.Infrastructure.Secrets;

public static class SecretStoreFactory
{
    /// <summary>A DPAPI-protected vault file at <paramref name="path"/> on Windows; elsewhere, where
    /// DPAPI does not exist, a store that keeps secrets in memory only.</summary>
    public static ISecretStore CreateDpapiOrMemory(string path) =>
        OperatingSystem.IsWindows() ? new DpapiSecretStore(path) : new MemorySecretStore();
}
