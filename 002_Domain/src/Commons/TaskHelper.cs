using System.Diagnostics;

namespace TelreRex.Enterprise.Commons;

/// <summary>
/// Runs work on the thread pool as a background task that never faults: the returned task always ends
/// successfully (it can be awaited on shutdown or dropped). Cancellation ends it quietly; any other exception
/// is traced, because a background task has nobody to throw to.
/// </summary>
public static class TaskHelper
{
    public static Task SafeRunTask(Func<Task> action, CancellationToken cancellationToken)
    {
        return SafeRunTask(_ => action(), cancellationToken);
    }

    public static async Task SafeRunTask(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(() => action(cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            TraceError(ex);
        }
    }

    /// <summary>
    /// Runs synchronous work; <paramref name="onCanceled"/> is called if it is cancelled
    /// (before it starts or by an <see cref="OperationCanceledException"/>).
    /// </summary>
    public static async Task SafeRunTask(Action action, Action onCanceled, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(action, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                onCanceled();
            }
            catch (Exception ex)
            {
                TraceError(ex);
            }
        }
        catch (Exception ex)
        {
            TraceError(ex);
        }
    }

    private static void TraceError(Exception ex) =>
        Trace.TraceError($"{nameof(TaskHelper)}: a background task failed: {ex}");
}
