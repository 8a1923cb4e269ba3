/*
 * Adds no members to CommonReporter. It only forwards the logger, collector, level and scope to
 * the base, so everything it offers comes from the base reporter.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class ChannelReservingWebApiReporter: CommonReporter
  {
    public ChannelReservingWebApiReporter(ILogger logger, 
      IErrorsCollector errors, 
      LogLevel logLevel = LogLevel.Error, 
      IDisposable? logScope = default) 
      : base(logger, errors, logLevel, logScope)
    {
    }
  }
}
