using System;
using System.Threading;
using Avalonia.Threading;

namespace Ixtatra.App.Services;

/// <summary>
/// Progress reporter that marshals callbacks to the Avalonia UI thread.
/// Reports made on the UI thread invoke the handler inline. Reports made
/// off the UI thread keep only the latest pending value and post a single
/// flush to the UI thread when none is already queued.
/// </summary>
public sealed class DispatcherProgress<T> : IProgress<T> where T : class
{
    private readonly Action<T> _handler;
    private readonly DispatcherPriority _priority;

    private T? _pending;
    private int _flushQueued;

    public DispatcherProgress(Action<T> handler, DispatcherPriority? priority = null)
    {
        _handler = handler;
        _priority = priority ?? DispatcherPriority.Background;
    }

    public void Report(T value)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            _handler(value);
            return;
        }

        Interlocked.Exchange(ref _pending, value);
        if (Interlocked.Exchange(ref _flushQueued, 1) == 0)
        {
            Dispatcher.UIThread.Post(Flush, _priority);
        }
    }

    private void Flush()
    {
        Interlocked.Exchange(ref _flushQueued, 0);
        var value = Interlocked.Exchange(ref _pending, null);
        if (value is not null)
        {
            _handler(value);
        }
    }
}

/// <summary>
/// Progress sink that invokes its handler directly. Only use when
/// the handler is already thread-safe (for example it writes to
/// a collection that is marshalled internally). Prefer
/// <see cref="DispatcherProgress{T}"/> for UI updates.
/// </summary>
public sealed class DelegateProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;
    public DelegateProgress(Action<T> handler) => _handler = handler;
    public void Report(T value) => _handler(value);
}
