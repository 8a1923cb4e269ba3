using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Запись истории резервирования: интервалы по часам резервируемого и резервного серверов
/// </summary>
public sealed record ChannelReservingRecord(ChannelId<VideoServerId> ReservedChannel, ChannelId<VideoServerId> BackupChannel,
    TimeRange ReservedRange, TimeRange BackupRange);
