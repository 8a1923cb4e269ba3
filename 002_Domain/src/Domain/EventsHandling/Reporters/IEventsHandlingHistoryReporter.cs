/*
 * Adds to repository reporting the case of a journal event id that is not found.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IEventsHandlingHistoryReporter : IRepositoryReporter
{
    void EventNotFound(HandlingEventId eventId);
}
