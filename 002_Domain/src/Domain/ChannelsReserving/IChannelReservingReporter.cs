/*
 * A reporter passed to EndReservingRecordAsync, with errors for finding no reservation record or
 * several records for one channel.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelReservingReporter : ICommonReporter
{
    void NoOneReservingRecordFoundError(ChannelId<VideoServerId> channelId);
    void ManyReservingRecordsFoundError(ChannelId<VideoServerId> channelId);
}
