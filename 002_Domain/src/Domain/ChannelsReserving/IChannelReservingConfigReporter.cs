/*
 * A reporter for reservation configuration updates, adding a report that a video server is
 * reserving, with its last known title.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelReservingConfigReporter : ICommonReporter
{
    void VideoServerIsReserving(VideoServerId serverId, string lastKnowTitle);
}
