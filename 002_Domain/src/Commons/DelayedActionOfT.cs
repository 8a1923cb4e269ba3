using System.Diagnostics;

namespace TelreRex.Enterprise.Commons;

/// <summary>
/// Delayed action with an argument: calls of <see cref="Invoke"/> made within <see cref="Delay"/> are
/// merged into one run, <see cref="Delay"/> after the first of them, with the argument of the last one
/// (a state that changes often is sent at most once per <see cref="Delay"/>, and its latest value is sent).
/// Runs never overlap: a call made while the action runs schedules one more run.
/// </summary>
public sealed class DelayedAction<T> : IDisposable
{
    private readonly Action<DelayedAction<T>, T> _action;
    private readonly Timer _timer;
    private readonly object _syncRoot = new();

    private T _argument = default!;
    private bool _isPending;
    private bool _isRunning;
    private bool _disposed;

    public TimeSpan Delay { get; }

    public DelayedAction(Action<DelayedAction<T>, T> action, TimeSpan delay)
    {
        _action = action;
        Delay = delay;
        _timer = new Timer(OnTimer, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Invoke(T argument)
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return;

            _argument = argument;

            if (_isPending)
                return;

            _isPending = true;

            if (!_isRunning)
                _timer.Change(Delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Drops a pending run; a run in progress is not waited for.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return;

            _disposed = true;
            _isPending = false;
            _argument = default!;
            _timer.Dispose();
        }
    }

    private void OnTimer(object? _)
    {
        T argument;

        lock (_syncRoot)
        {
            if (_disposed || !_isPending || _isRunning)
                return;

            argument = _argument;
            _argument = default!;
            _isPending = false;
            _isRunning = true;
        }

        try
        {
            _action(this, argument);
        }
        catch (Exception ex)
        {
            // A timer thread must not throw: it would end the process.
            Trace.TraceError($"{nameof(DelayedAction<T>)}: the action failed: {ex}");
        }
        finally
        {
            lock (_syncRoot)
            {
                _isRunning = false;

                if (_isPending && !_disposed)
                    _timer.Change(Delay, Timeout.InfiniteTimeSpan);
            }
        }
    }
}
