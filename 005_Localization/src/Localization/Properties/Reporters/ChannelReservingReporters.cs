/*
 * Reports the two lookup failures for a channel's reserving record: none found, or more than one
 * found. Each builds its text by filling a resource template with the channel id, then passes it
 * to the inherited AddError.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class ChannelReservingReporter: CommonReporter,
    IChannelReservingReporter
  {
    public ChannelReservingReporter(ILogger logger, 
      IErrorsCollector errors, 
      LogLevel logLevel = LogLevel.Error, 
      IDisposable? logScope = default) 
      : base(logger, errors, logLevel, logScope)
    {
    }
    
    public void NoOneReservingRecordFoundError(ChannelId<VideoServerId> channelId)
    {
      // The channel id is formatted through its own string conversion. Unlike the config reporter,
      // no numeric code is passed, so the base's one-argument AddError is used.
      AddError(string.Format(
        Resource.ChannelsReserving_NoOneReservingRecordFoundError, 
          channelId));
    }

    public void ManyReservingRecordsFoundError(ChannelId<VideoServerId> channelId)
    {
      AddError(
        string.Format(
          Resource.ChannelsReserving_ManyReservingRecordsFoundError, 
          channelId));
    }

    
  }
}
