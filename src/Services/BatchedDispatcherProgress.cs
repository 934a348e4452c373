/*
 * Collects values reported from any thread in a concurrent queue and hands them to the handler as
 * one list per timer tick, every 100 ms on the UI thread. The constructor must run on the UI
 * thread, and Dispose stops the timer and then delivers whatever is still queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia.Threading;

namespace Ixtatra.App.Services;

/// <summary>
/// Progress sink that coalesces reports at a fixed UI cadence.
/// </summary>
public sealed class BatchedDispatcherProgress<T> : IProgress<T>, IDisposable
{
    public static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(100);

    private readonly Action<IReadOnlyList<T>> _handler;
    private readonly ConcurrentQueue<T> _queue = new();
    /// <summary>
    /// Reused by every flush, so the list the handler receives is cleared on the next flush and
    /// must be copied if kept.
    /// </summary>
    private readonly List<T> _batch = new();
    private readonly DispatcherTimer _timer;

    public BatchedDispatcherProgress(Action<IReadOnlyList<T>> handler)
    {
        Dispatcher.UIThread.VerifyAccess();
        _handler = handler;
        _timer = new DispatcherTimer { Interval = FlushInterval };
        _timer.Tick += (_, _) => Flush();
        _timer.Start();
    }

    public void Report(T value) => _queue.Enqueue(value);

    public void Flush()
    {
        Dispatcher.UIThread.VerifyAccess();
        _batch.Clear();
        while (_queue.TryDequeue(out var item))
            _batch.Add(item);
        if (_batch.Count > 0)
            _handler(_batch);
    }

    public void Dispose()
    {
        _timer.Stop();
        Flush();
    }
}
