/*
 * Runs an async action and retries it after a transient IOException, waiting longer before each
 * retry until the retry budget is spent. Any other exception, an exhausted budget or a cancelled
 * token lets the exception propagate at once.
 */
namespace Ixtatra.Core.Resilience;

/// <summary>
/// Retries transient I/O failures with doubling delays. A missing file or denied access is not
/// transient and fails at once.
/// </summary>
public sealed class RetryPolicy
{
    private RetryPolicy(int maxRetries, int initialDelayMs)
    {
        // Negative values are clamped to 0, which means a single attempt or retries with no wait.
        MaxRetries = Math.Max(0, maxRetries);
        InitialDelayMs = Math.Max(0, initialDelayMs);
    }

    public int MaxRetries { get; }
    public int InitialDelayMs { get; }

    public static RetryPolicy FromTuning(int maxRetries, int initialDelayMs) => new(maxRetries, initialDelayMs);

    public async Task<T> ExecuteAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct)
    {
        int delay = InitialDelayMs;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return await action(ct).ConfigureAwait(false);
            }
            catch (IOException ex) when (attempt < MaxRetries && IsTransient(ex) && !ct.IsCancellationRequested)
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
                // For example, 200 ms with 3 retries waits 200, 400 and 800 ms across four
                // attempts. The cap keeps the doubling from overflowing int.
                delay = delay > int.MaxValue / 2 ? int.MaxValue : delay * 2;
            }
        }
    }

    private static bool IsTransient(IOException ex) =>
        ex is not (FileNotFoundException or DirectoryNotFoundException);
}
