using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Конфигурация резервирования: резервируемые каналы и резервные серверы
/// </summary>
public sealed record ChannelsReservingConfig(IReadOnlyList<ChannelId<VideoServerId>> ChannelsToReserve,
    IReadOnlyList<VideoServerId> BackupServers);
