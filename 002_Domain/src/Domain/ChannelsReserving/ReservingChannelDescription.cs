using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Резервируемый канал и его приоритет
/// </summary>
public sealed record ReservingChannelDescription(ChannelId<VideoServerId> Channel, uint Priority);
