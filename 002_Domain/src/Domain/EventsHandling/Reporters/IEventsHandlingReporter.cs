/*
 * Lists why an operator's action on an event can be refused; the operator arguments are nullable.
 */
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IEventsHandlingReporter : IDisposable
{
    void EventIsHandledOrDoesNotExist();
    void EventIsNotCaptured();
    void EventIsCapturedBy(UserIdentity? @operator);
    void EventHandledBy(UserIdentity? @operator);
    void UserNotAllowedToHandleEvent(UserIdentity? @operator);
}
