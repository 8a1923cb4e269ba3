/*
 * Warns about how full two channels are: the new-events channel and the notifications store. Half
 * full is logged at Warning and overflow at Critical, each with a fixed resource text. Trace
 * forwards free-form templated messages, and the class holds no scope and has no Dispose.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class HandlingEventsDispatcherLogger: 
    IHandlingEventsDispatcherLogger
  {
    private readonly ILogger _logger;

    public HandlingEventsDispatcherLogger(ILogger logger)
    {
      _logger = logger;
    }

    public void NewEventsChannelIsOverflow()
    {
      _logger.Log(LogLevel.Critical,
        Resource.EventsHandling_NewEventsChannelIsOverflow);
    }

    public void NewEventsChannelIsHalfFull()
    {
      _logger.Log(LogLevel.Warning, 
        Resource.EventsHandling_NewEventsChannelIsHalfFull);
    }

    public void NotificationsStoreChannelIsOverflow()
    {
      _logger.Log(LogLevel.Critical, 
        Resource.EventsHandling_NotificationsStoreChannelIsOverflow);
    }

    public void NotificationsStoreChannelIsHalfFull()
    {
      _logger.Log(LogLevel.Warning, 
        Resource.EventsHandling_NotificationsStoreChannelIsHalfFull);
    }

    public void Trace(string msg, params object[] args)
    {
      // msg is used as the message template, with args bound to its placeholders by position.
      _logger.Log(LogLevel.Trace, msg, args);
    }
  }
}
