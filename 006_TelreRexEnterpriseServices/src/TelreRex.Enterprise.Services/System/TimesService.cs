/*
 * Gives local time from an injected clock and estimates each server's current time.
 * TryGetServerTime first asks the injected handler; if that fails, it extrapolates from the last
 * value stored by CacheServerTime by adding the local time elapsed since it was stored. The cache
 * is a concurrent dictionary keyed by server id, where the latest entry wins.
 */
using JetBrains.Annotations;

using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;

using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TelreRex.Enterprise.Services.System;

public class TimesService<T> : ITimesService<T>, ILocalTimeService
    where T : IServerId
{
    public delegate bool GetTimeHandler(T serverId, out DateTime time);

    private readonly Func<DateTime> _getOwnTime;
    private readonly GetTimeHandler _tryGetServerTime;

    private readonly ConcurrentDictionary<T, Entry> _timesCache = new();


    public TimesService(Func<DateTime> getOwnTime, GetTimeHandler tryGetServerTime)
    {
        _getOwnTime = getOwnTime;
        _tryGetServerTime = tryGetServerTime;
    }

    public DateTime GetOwnTime() => _getOwnTime();

    /// <summary>
    /// The timer first fires after one interval and then repeats at that interval, passing the
    /// local time each tick.
    /// </summary>
    public IDisposable CreateTimer(TimeSpan interval, Action<DateTime> action)
    {
        return new DisposableToken<Timer>(
            new Timer(_ => action(_getOwnTime()), null, interval, interval),
            t => t.Dispose());
    }

    public bool TryGetServerTime(T serverId, out DateTime serverTime)
    {
        if (_tryGetServerTime(serverId, out serverTime))
            return true;

        if (_timesCache.TryGetValue(serverId, out var entry))
        {
            var now = _getOwnTime();
            // Example: 10:00:00 cached at local 12:00:00, asked at local 12:00:05, returns
            // 10:00:05.
            serverTime = entry.ServerTime + (now - entry.ReceiveTimeStamp);
            return true;
        }

        return false;
    }

    public void CacheServerTime(T serverId, DateTime serverTime)
    {
        var entry = new Entry(serverTime, _getOwnTime());

        // Overwrites any earlier entry for the same server.
        _timesCache.AddOrUpdate(serverId, entry, (_, _) => entry);
    }

    /// <summary>
    /// Pairs a server's time with the local time at which it was received.
    /// </summary>
    private sealed record Entry([UsedImplicitly] DateTime ServerTime, [UsedImplicitly] DateTime ReceiveTimeStamp);
}
