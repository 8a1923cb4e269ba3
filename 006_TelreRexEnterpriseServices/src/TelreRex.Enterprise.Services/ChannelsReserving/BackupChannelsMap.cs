/*
 * Tracks which channels on each backup video server are taken and hands out free ones within the
 * licensed count. Each server's state holds a channel count and a set of taken indexes, guarded by
 * that state's own lock. The map is seeded from existing replacements, then kept in step by server
 * connect and disconnect events and by config updates. AcquireBackupChannelAsync loops: it either
 * takes a free index at once or waits on a shared TaskCompletionSource. Releases, connects, new
 * servers and license changes swap that source out and complete it, so every waiter wakes and
 * retries.
 */
using System.Collections.Concurrent;
using Guardant;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.ChannelsReserving;

internal sealed class BackupChannelsMap : IDisposable
{
    /// <summary>
    /// Returning false means the server's count is unknown; UpdateConfig skips such servers and
    /// also those that report zero channels.
    /// </summary>
    public delegate bool TryGetChannelsCountHandler(VideoServerId serverId, out uint channelsCount);

    /// <summary>
    /// Channels works as a set, where a present key means the index is taken; the bool value is
    /// never read.
    /// </summary>
    private sealed record BackupServerState(object SyncRoot, Dictionary<uint, bool> Channels)
    {
        public uint ChannelsCount { get; set; }

        public static BackupServerState Create(uint channelsCount) =>
            new(new ReaderWriterLockSlim(), new Dictionary<uint, bool>())
            {
                ChannelsCount = channelsCount
            };

        /// <summary>
        /// Claims the lowest index below ChannelsCount that is not yet in Channels. For example, a
        /// count of 3 with 0 and 2 taken yields 1. A count of 0 always yields false.
        /// </summary>
        public bool TryAcquireFreeChannel(out uint channelIndex)
        {
            channelIndex = 0;

            lock (SyncRoot)
            {
                for (uint i = 0; i < ChannelsCount; i++)
                {
                    if (Channels.TryAdd(i, true))
                    {
                        channelIndex = i;
                        return true;
                    }
                }
            }

            return false;
        }

        public void ReleaseBackupChannel(uint channelIndex)
        {
            lock (SyncRoot)
            {
                Channels.Remove(channelIndex, out _);
            }
        }
    }

    private readonly ConcurrentDictionary<VideoServerId, BackupServerState> _map = new();
    private TaskCompletionSource? _freeChannelsAvailableEvent;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _lifetimeToken; // взят один раз: после Dispose операция, ждущая канал, отменяется, а не падает
    private readonly object _licensesCheckCriticalSection = new();

    public BackupChannelsMap(IReadOnlyList<ChannelReplacement> states)
    {
        _lifetimeToken = _lifetime.Token;
        foreach (var replacementChannel in states.Select(s => s.BackupChannel))
        {
            // Seeded servers get a count of 0, so their recorded channels count as occupied, but
            // no new channel can be taken until OnServerConnected sets a real count.
            _map.GetOrAdd(replacementChannel.ServerId, _ => BackupServerState.Create(0)).Channels.TryAdd(replacementChannel.Index, true);
        }
    }

    public void Dispose()
    {
        if (!_lifetime.IsCancellationRequested)
             _lifetime.Cancel();
        _lifetime.Dispose();
    }

    public void OnServerConnected(VideoServerId serverId, uint channelsCount)
    {
        var state = _map.AddOrUpdate(serverId, _ => BackupServerState.Create(channelsCount), (_, s) =>
        {
            s.ChannelsCount = channelsCount;
            return s;
        });

        lock (state.SyncRoot)
        {
            // Setting the count again under the lock keeps it consistent with the trimming below,
            // which runs concurrently with TryAcquireFreeChannel.
            state.ChannelsCount = channelsCount;
            // Indexes at or above the new count no longer exist. For example, a new count of 4
            // drops taken indexes 4 and 5, which lowers the occupied total used in the license
            // check.
            var keysToRemove = state.Channels.Keys.Where(index => index >= channelsCount).ToList();
            foreach (var index in keysToRemove)
            {
                state.Channels.Remove(index, out _);
            }
        }

        // Completing and clearing the shared event wakes every waiting acquirer, and the next
        // waiter installs a fresh one.
        Interlocked.Exchange(ref _freeChannelsAvailableEvent, null)?.TrySetResult();
    }

    public void OnServerDisconnected(VideoServerId serverId)
    {
        // The entry is kept with a count of 0, so its channels become neither taken nor available
        // until the server reconnects or UpdateConfig removes it.
        if (!_map.TryGetValue(serverId, out var state))
            return;
        
        lock (state.SyncRoot)
        {
            state.ChannelsCount = 0;
            state.Channels.Clear();
        }
    }

    public async Task<ChannelId<VideoServerId>> AcquireBackupChannelAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Acquirers hold this lock across both the license check and the claim, so two of them
            // cannot both take the last licensed slot.
            lock (_licensesCheckCriticalSection)
            {
                var occupiedCount = _map.Values.Sum(x => x.Channels.Count);
                // For example, 5 licenses and 5 occupied channels means no claim is made and the
                // caller waits.
                if (GuardantService.Instance.ChannelReservingLicensesCachedValue > (uint)occupiedCount)
                {
                    foreach (var (serverId, backupState) in _map)
                    {
                        if (backupState.TryAcquireFreeChannel(out var index))
                        {
                            return new ChannelId<VideoServerId>(serverId, index);
                        }
                    }
                }
            }

            var freeChannelEvent = new TaskCompletionSource();
            // If another waiter already published an event, this iteration shares that task;
            // otherwise its own new source becomes the shared one.
            var freeChannelConditionTask = Interlocked.CompareExchange(ref _freeChannelsAvailableEvent, freeChannelEvent, null)?.Task ?? freeChannelEvent.Task;
            // The license-change handler stays subscribed only while this iteration waits and is
            // removed when the loop body ends.
            using var _ = new DisposableToken<int>(0, _ => GuardantService.Instance.LicenseMaxNumChangedEvent += OnLicenseMaxNumChanged, _ => GuardantService.Instance.LicenseMaxNumChangedEvent -= OnLicenseMaxNumChanged);
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeToken);
            // Cancellation by the caller or by Dispose throws OperationCanceledException;
            // completion loops back to retry.
            await freeChannelConditionTask.WaitAsync(combined.Token);
        }
    }

    public void ReleaseBackupChannel(ChannelId<VideoServerId> backupChannel, bool errorOccurred = false)
    {
        // An unknown server releases nothing and wakes no one.
        if (_map.TryGetValue(backupChannel.ServerId, out var serverState))
        {
            serverState.ReleaseBackupChannel(backupChannel.Index);
            Interlocked.Exchange(ref _freeChannelsAvailableEvent, null)?.TrySetResult();
        }
    }

    public void UpdateConfig(IReadOnlyList<VideoServerId> backupServers, TryGetChannelsCountHandler tryGetChannelsCount)
    {
        bool needToFreeChannelsCheck = false;

        foreach (var serverId in backupServers)
        {
            if (tryGetChannelsCount.Invoke(serverId, out var channelsCount) && channelsCount > 0)
            {
                // TryAdd leaves existing entries and their taken channels unchanged, and waiters
                // are woken only when a server was really added.
                needToFreeChannelsCheck |= _map.TryAdd(serverId, BackupServerState.Create(channelsCount));
            }
        }

        // Removing a server also drops its taken channels from the occupied total.
        foreach (var restServerId in _map.Keys.Except(backupServers))
        {
            _map.Remove(restServerId, out _);
        }

        if (needToFreeChannelsCheck)
        {
            Interlocked.Exchange(ref _freeChannelsAvailableEvent, null)?.TrySetResult();
        }
    }

    private void OnLicenseMaxNumChanged(Licenses licenses)
    {
        Interlocked.Exchange(ref _freeChannelsAvailableEvent, null)?.TrySetResult();
    }
}
