using System.Diagnostics;

namespace TelreRex.Enterprise.Commons;

/// <summary>
/// Restartable one-shot timer: the action runs once, <see cref="Delay"/> after the last call to <see cref="Reset"/>.
/// Nothing runs until the first <see cref="Reset"/>; the action may call <see cref="Reset"/> itself to run again.
/// </summary>
public sealed class DelayedAction : IDisposable
{
    private readonly Action<DelayedAction> _action;
    private readonly Timer _timer;
    private readonly object _syncRoot = new();
    private bool _disposed;

    public TimeSpan Delay { get; }

    public DelayedAction(Action<DelayedAction> action, TimeSpan delay)
    {
        _action = action;
        Delay = delay;
        _timer = new Timer(OnTimer, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// (Re)starts the countdown; a countdown already running is dropped.
    /// </summary>
    public void Reset()
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return;

            _timer.Change(Delay, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return;

            _disposed = true;
            _timer.Dispose();
        }
    }

    private void OnTimer(object? _)
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return;
        }

        try
        {
            _action(this);
        }
        catch (Exception ex)
        {
            // A timer thread must not throw: it would end the process.
            Trace.TraceError($"{nameof(DelayedAction)}: the action failed: {ex}");
        }
    }
}
