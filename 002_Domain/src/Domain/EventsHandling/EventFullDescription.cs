/*
 * Extends the new-event description with the event arguments and a list of handling notifications
 * that grows while the event is handled. Every access to the list takes one private lock, so
 * notifications can be added from several threads while readers get copies.
 */
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Обрабатываемое событие с аргументами и всеми оповещениями о его обработке
/// </summary>
public sealed class EventFullDescription : NewEventDescription
{
    private readonly object _syncRoot = new();
    private readonly List<HandlingEventNotification> _notifications = new();

    public EventFullDescription(HandlingEventId id, DateTime timeStamp, SourceDescription source,
        AnalyticsEventId eventId, AnalyticsEventKind eventKind, string eventArgs, TriggerIdentity trigger,
        HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId)
        : base(id, timeStamp, source, eventId, eventKind, trigger, severity, escalateTime, toDoListId)
    {
        EventArgs = eventArgs;
    }

    public string EventArgs { get; }

    public void AddNotification(HandlingEventNotification notification)
    {
        lock (_syncRoot)
        {
            _notifications.Add(notification);
        }
    }

    public IReadOnlyList<HandlingEventNotification> GetNotifications()
    {
        lock (_syncRoot)
        {
            // ToArray returns a copy, so callers can enumerate it without the lock and do not see
            // notifications added later.
            return _notifications.ToArray();
        }
    }

    /// <summary>
    /// Копия с новым временем до эскалации; оповещения сохраняются
    /// </summary>
    public EventFullDescription Clone(TimeSpan? escalateTime)
    {
        var clone = new EventFullDescription(Id, TimeStamp, Source, EventId, EventKind, EventArgs, Trigger, Severity,
            escalateTime, ToDoListId);

        // The source list is copied under the source's own lock. The clone's list needs no lock
        // here because no other thread can reach the clone yet.
        lock (_syncRoot)
        {
            clone._notifications.AddRange(_notifications);
        }

        return clone;
    }
}
