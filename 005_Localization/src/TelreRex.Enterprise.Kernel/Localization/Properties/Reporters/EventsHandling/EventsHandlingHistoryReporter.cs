/*
 * Reports that a handling event was not found in the history. It formats the event id into a
 * resource template and passes code 404 to the repository reporter's AddError.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class EventsHandlingHistoryReporter: RepositoryReporter,
    IEventsHandlingHistoryReporter
  {
    public EventsHandlingHistoryReporter(
      ILogger logger, 
      IErrorsCollector errors = default!, 
      LogLevel logLevel = LogLevel.Error,
      IDisposable logScope = default) : base(logger, errors, logLevel, logScope)
    {
    }

    public void EventNotFound(HandlingEventId eventId)
    {
      // The id is format argument 0 and is rendered through its own string conversion, so its
      // ToString decides what the user sees.
      AddError(
        string.Format(
          Resource.EventsHandling_EventNotFound_Template, 
          eventId), 
        404);
    }
  }
}
