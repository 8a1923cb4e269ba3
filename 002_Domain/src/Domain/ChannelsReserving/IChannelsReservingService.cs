/*
 * Events that the reservation service is told about: a server connecting with its channel count,
 * disconnecting or being removed, and trimmed storage records. It also receives new
 * reserved-channel and backup-server lists.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Сервис резервирования каналов
/// </summary>
public interface IChannelsReservingService
{
    void OnServerConnected(VideoServerId serverId, uint channelsCount);
    void OnServerDisconnected(VideoServerId serverId);
    void OnServerRemoved(VideoServerId serverId);
    void OnServerStorageRecordRemoved(VideoServerId serverId, DateTime trimTime);
    void UpdateConfig(IReadOnlyList<ChannelId<VideoServerId>> channelsToReserve);
    void UpdateConfig(IReadOnlyList<VideoServerId> backupServers);
}
