/*
 * Reports why an event-handling action was refused. Each method builds one message from a resource
 * text, sometimes filling in the operator's user name. It logs that message at the level fixed at
 * construction, then adds the same text to the errors collector, so the log and the collected
 * errors carry identical wording. Dispose ends the scope it was given.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class EventsHandlingReporter: IEventsHandlingReporter
  {
    private readonly ILogger _logger;
    private readonly IErrorsCollector _errorsContainer;
    /// <summary>
    /// Fixed per instance; every report method logs at this level.
    /// </summary>
    private readonly LogLevel _logLevel;
    private IDisposable? _logScope;

    public EventsHandlingReporter(
      ILogger logger, 
      IErrorsCollector errorsContainer, 
      LogLevel logLevel,
      IDisposable? logScope)
    {
      _logger = logger;
      _errorsContainer = errorsContainer;
      _logLevel = logLevel;
      _logScope = logScope;
    }

    public void Dispose()
    {
      _logScope?.Dispose();
    }

    public void EventIsHandledOrDoesNotExist()
    {
      string error = Resource.EventsHandling_EventIsHandledOrDoesNotExist;
      // The text is passed as the message template, so the entry carries no structured arguments.
      _logger.Log(_logLevel, error);
      // Adds only when a collector is present; the log entry is written either way.
      _errorsContainer?.Add(error);
    }

    public void EventIsNotCaptured()
    {
      string error = Resource.EventsHandling_EventIsNotCaptured;
      _logger.Log(_logLevel, error);
      _errorsContainer?.Add(error);
    }

    public void EventIsCapturedBy(UserIdentity? @operator)
    {
      // A null operator makes @operator?.UserName null, and string.Format renders that as an empty
      // string, so the message is still built with the name left blank.
      string error = 
        string.Format(
          Resource.EventsHandling_EventCapturedByUserTemplate, 
          @operator?.UserName);
      _logger.Log(_logLevel, error);
      _errorsContainer?.Add(error);
    }

    public void EventHandledBy(UserIdentity? @operator)
    {
      string error = 
        string.Format(
          Resource.EventsHandling_EventHandledByUserTemplate, 
          @operator?.UserName);
      _logger.Log(_logLevel, error);
      _errorsContainer?.Add(error);
    }

    public void UserNotAllowedToHandleEvent(UserIdentity? @operator)
    {
      string error = 
        string.Format(
          Resource.EventsHandling_UserNotAllowedToHandleEvent,
          @operator?.UserName);
      _logger.Log(_logLevel, error);
      _errorsContainer?.Add(error);
    }
  }
}
