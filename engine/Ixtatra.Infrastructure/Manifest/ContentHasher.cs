using System.IO.Hashing;

namespace Ixtatra.Infrastructure.Manifest;

/// <summary>The manifest's content hash: xxHash3 128-bit, lowercase hex.</summary>
public static class ContentHasher
{
    public static string ToHex(XxHash128 hash) => Convert.ToHexStringLower(hash.GetCurrentHash());

    public static async Task<string> ComputeAsync(Stream content, CancellationToken ct)
    {
        var hash = new XxHash128();
        await hash.AppendAsync(content, ct).ConfigureAwait(false);
        return ToHex(hash);
    }
}
