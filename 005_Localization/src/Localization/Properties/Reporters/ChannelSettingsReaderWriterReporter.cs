/*
 * Reports missing servers and missing channels while channel settings are read or written. It adds
 * fixed resource texts through the inherited AddError.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class ChannelSettingsReaderWriterReporter: CommonReporter,
    IChannelSettingsReaderWriterReporter
  {
    public ChannelSettingsReaderWriterReporter(
      ILogger logger, 
      IErrorsCollector? errors = default, 
      LogLevel logLevel = LogLevel.Error, 
      IDisposable? logScope = default) 
      : base(logger, errors, logLevel, logScope)
    {
    }

    public void ServerNotFound(VideoServerId serverId)
    {
      // The message is the fixed resource text, with no id filled in and no numeric code passed.
      AddError(Resource.ServerNotFound);
    }

    public void ChannelNotFound(ChannelId<VideoServerId> channelId)
    {
      AddError(Resource.ChannelNotFound);
    }
  }
}
