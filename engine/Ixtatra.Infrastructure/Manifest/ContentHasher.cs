using System.IO.Hashing;

namespace Ixtatra.Infrastructure.Manifest;

/// <summary>The manifest's content hash: xxHash3 128-bit, lowercase hex.</summary>
public static class ContentHasher
{
    public static string ToHex(XxHash128 hash) => Convert.ToHexStringLower(hash.GetCurrentHash());

    /// <summary>Copies <paramref name="input"/> to <paramref name="output"/>, hashing what passes; reports and returns the bytes copied.</summary>
    internal static async Task<long> CopyAsync(
        Stream input, Stream output, XxHash128 hash, int bufferSize, IProgress<long>? progress, CancellationToken ct)
    {
        var buffer = new byte[bufferSize];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            hash.Append(buffer.AsSpan(0, read));
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            total += read;
            progress?.Report(total);
        }
        return total;
    }
}
