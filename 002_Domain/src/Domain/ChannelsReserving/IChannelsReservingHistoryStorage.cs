/*
 * The storage contract for reservation history. A record pairs a reserved channel with its backup
 * channel; it is started with both servers' times and its own time, and later ended with its own
 * time. History can be read whole, for chosen channels of one server over a range or near a
 * moment, or as per-day summaries. TrimAsync and RemoveBackupsAsync drop one server's data.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Хранилище истории резервирования
/// </summary>
public interface IChannelsReservingHistoryStorage
{
    Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(VideoServerId serverId, IReadOnlyList<uint> channelsIndexes,
        TimeRange timeRange, DateTime serverCurrentTime, IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<ChannelReservingRecord>> ReadNearbyHistoryAsync(VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes, DateTime time, DateTime serverCurrentTime, IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<DaysOfChannelHistory>> ReadDaysHistoryAsync(VideoServerId serverId, IReadOnlyList<uint> channelsIndexes,
        DateTime serverCurrentTime, ICommonReporter reporter, CancellationToken cancellationToken);

    Task StartReservingRecordAsync(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel,
        DateTime reservedServerTime, DateTime backupServerTime, DateTime ownTime, ICommonReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// The IChannelReservingReporter passed here can report that no matching started record, or
    /// several, were found for the channel.
    /// </summary>
    Task EndReservingRecordAsync(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel,
        DateTime ownTime, IChannelReservingReporter reporter, CancellationToken cancellationToken);

    Task TrimAsync(VideoServerId serverId, DateTime trimTime, ICommonReporter reporter, CancellationToken cancellationToken);

    Task RemoveBackupsAsync(VideoServerId serverId, ICommonReporter reporter, CancellationToken cancellationToken);
}
