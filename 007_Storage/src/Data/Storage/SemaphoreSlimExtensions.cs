/*
 * Extension methods that run an async call while holding a SemaphoreSlim slot, and turn any
 * failure into a reporter call plus a fallback result, so callers never receive an exception from
 * the call.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Storage;

internal static class SemaphoreSlimExtensions
{
    /// <summary>
    /// Выполняет запрос, ограничивая число одновременных запросов; ошибки передает репортеру и возвращает значение по умолчанию
    /// </summary>
    public static async Task<T> ThrottleAsync<T>(this SemaphoreSlim throttler, Func<Task<T>> func, ICommonReporter reporter, T defaultValue,
        CancellationToken cancellationToken)
    {
        try
        {
            await throttler.WaitAsync(cancellationToken);
            // The inner try starts only after WaitAsync succeeds, so a cancelled wait does not
            // call Release for a slot it never took.
            try
            {
                return await func();
            }
            finally
            {
                throttler.Release();
            }
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        return defaultValue;
    }

    public static Task ThrottleAsync(this SemaphoreSlim throttler, Func<Task> func, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        // Wraps the call as one that returns a bool; the true or false result is discarded.
        return throttler.ThrottleAsync(async () => { await func(); return true; }, reporter, false, cancellationToken);
    }
}
