/*
 * The non-waiting counterpart of the history storage. Its methods return void and take the same
 * channel and time arguments as the start, end and trim methods, without a reporter or a
 * cancellation token.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Запись истории резервирования без ожидания (в фоне)
/// </summary>
public interface IChannelsReservingHistoryWriter
{
    void StartReservingRecord(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel,
        DateTime reservedServerTime, DateTime backupServerTime, DateTime ownTime);

    void EndReservingRecord(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel, DateTime ownTime);

    void OnServerRemoved(VideoServerId serverId);

    void Trim(VideoServerId serverId, DateTime trimTime);
}
