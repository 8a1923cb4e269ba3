using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Текущая замена: канал отключённого сервера записывается на резервном канале с момента StartOwnTime (время менеджера)
/// </summary>
public sealed record ChannelReplacement(ChannelId<VideoServerId> ReservedChannel, ChannelId<VideoServerId> BackupChannel,
    DateTime StartOwnTime);
