/*
 * A reporter passed to channel settings reads and writes, adding reports of an unknown server or
 * an unknown channel.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelSettingsReaderWriterReporter : ICommonReporter
{
    void ServerNotFound(VideoServerId serverId);
    void ChannelNotFound(ChannelId<VideoServerId> channelId);
}
