/*
 * Reports the fill level of the new-events and notification-store channels, both at half full and
 * on overflow, plus trace messages.
 */
namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IHandlingEventsDispatcherLogger
{
    void NewEventsChannelIsOverflow();
    void NewEventsChannelIsHalfFull();
    void NotificationsStoreChannelIsOverflow();
    void NotificationsStoreChannelIsHalfFull();
    void Trace(string msg, params object[] args);
}
