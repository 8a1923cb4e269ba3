/*
 * Queues reservation history writes and runs them one at a time in the background, in the order
 * they were queued. Each public call only wraps its storage call in a closure and posts it to an
 * unbounded channel. ProcessAsync then takes the closures in turn and awaits each with its own
 * reporter. StartAsync must run first for anything to be written, and StopAsync lets the loop
 * drain what is already queued.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.ChannelsReserving;

/// <summary>
/// Пишет историю резервирования в хранилище в фоне, по одной записи, в порядке вызовов
/// </summary>
public sealed class ChannelsReservingHistoryWriter : IChannelsReservingHistoryWriter, IHostedService
{
    private readonly IChannelsReservingHistoryStorage _storage;
    private readonly IReportersFactory _reportersFactory;
    private readonly Channel<Func<IChannelReservingReporter, CancellationToken, Task>> _writes =
        Channel.CreateUnbounded<Func<IChannelReservingReporter, CancellationToken, Task>>();
    private readonly CancellationTokenSource _lifeTime = new();
    /// <summary>
    /// Stays completed until StartAsync runs, so StopAsync alone returns at once.
    /// </summary>
    private Task _processing = Task.CompletedTask;

    public ChannelsReservingHistoryWriter(IChannelsReservingHistoryStorage storage, IReportersFactory reportersFactory)
    {
        _storage = storage;
        _reportersFactory = reportersFactory;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _processing = TaskHelper.SafeRunTask(ProcessAsync, _lifeTime.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // No more writes are accepted after this: TryWrite returns false and the call is dropped.
        // ReadAllAsync ends once the queue is empty.
        _writes.Writer.TryComplete();
        // If the host's stop token fires before the queue drains, the lifetime token is cancelled,
        // which stops both the loop and the write in progress.
        await using (cancellationToken.Register(_lifeTime.Cancel))
            await _processing;
    }

    /// <summary>
    /// The arguments are captured now; the storage call runs later on the loop.
    /// </summary>
    public void StartReservingRecord(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel,
        DateTime reservedServerTime, DateTime backupServerTime, DateTime ownTime)
        => _writes.Writer.TryWrite((reporter, ct) => _storage.StartReservingRecordAsync(reservedChannel, backupChannel,
            reservedServerTime, backupServerTime, ownTime, reporter, ct));

    public void EndReservingRecord(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel, DateTime ownTime)
        => _writes.Writer.TryWrite((reporter, ct) => _storage.EndReservingRecordAsync(reservedChannel, backupChannel, ownTime, reporter, ct));

    public void OnServerRemoved(VideoServerId serverId)
        => _writes.Writer.TryWrite((reporter, ct) => _storage.RemoveBackupsAsync(serverId, reporter, ct));

    public void Trim(VideoServerId serverId, DateTime trimTime)
        => _writes.Writer.TryWrite((reporter, ct) => _storage.TrimAsync(serverId, trimTime, reporter, ct));

    private async Task ProcessAsync(CancellationToken cancellationToken)
    {
        await foreach (var write in _writes.Reader.ReadAllAsync(cancellationToken))
        {
            using var reporter = _reportersFactory.CreateChannelReservingReporter();
            try
            {
                await write(reporter, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing write is reported and the loop goes on with the next one; cancellation
                // is not caught and ends the loop.
                reporter.UnknownError(ex);
            }
        }
    }
}
