/*
 * Reports property lookups on a server that find nothing. TServerId is contravariant, yet
 * OutPinNotFound always takes a VideoServerId and EventNotFound a plain int.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Infrastructure;

public interface IServerPropertiesReaderReporter<in TServerId> : ICommonReporter where TServerId : IServerId
{
    void ServerNotFound(TServerId serverId);
    void ChannelNotFound(TServerId serverId, uint channelId);
    void OutPinNotFound(VideoServerId serverId, uint channelId, uint pinId);
    void EventNotFound(int eventId);
}
