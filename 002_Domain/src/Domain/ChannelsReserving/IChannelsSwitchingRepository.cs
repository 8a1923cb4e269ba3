/*
 * Keeps the current channel replacements. A replacement is added whole and removed by its reserved
 * and backup channel pair; the list can be read, or one channel's replacement looked up, with a
 * non-null out value when the lookup returns true.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Текущие замены каналов
/// </summary>
public interface IChannelsSwitchingRepository
{
    void AddSwitching(ChannelReplacement reserving);
    void RemoveSwitching(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel);
    IReadOnlyList<ChannelReplacement> GetAllReserving();
    bool TryGetReservingFor(ChannelId<VideoServerId> channelId, [NotNullWhen(true)] out ChannelReplacement? replacement);
}
