/*
 * Turns a channel-reserving configuration conflict into a localized error. The
 * video-server-is-reserving case is formatted from a resource template and passed to the base
 * reporter's AddError with code 400.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class ChannelReservingConfigReporter: CommonReporter,
    IChannelReservingConfigReporter
  {
    public ChannelReservingConfigReporter(ILogger logger, 
      IErrorsCollector errors, 
      LogLevel logLevel = LogLevel.Error, 
      IDisposable? logScope = default) 
      : base(logger, errors, logLevel, logScope)
    {
    }

    public void VideoServerIsReserving(
      VideoServerId serverId,
      string lastKnowTitle)
    {
      // lastKnowTitle is format argument 0, and a null title formats as an empty string.
      AddError(string.Format(Resource.VideoServerIsReserving, lastKnowTitle), 400);
    }
  }
}
