/*
 * Holds the immutable description of a new event that operators receive. HandlingEventNotification
 * copies its fields when an action is taken on the event.
 */
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Новое обрабатываемое событие, как его видит оператор
/// </summary>
public abstract class NewEventDescription
{
    /// <summary>
    /// Stores all nine values as given, with no checks; the class is abstract, so only derived
    /// types call this.
    /// </summary>
    protected NewEventDescription(HandlingEventId id, DateTime timeStamp, SourceDescription source,
        AnalyticsEventId eventId, AnalyticsEventKind eventKind, TriggerIdentity trigger,
        HandlingEventSeverity severity, TimeSpan? escalateTime, ToDoListId? toDoListId)
    {
        Id = id;
        TimeStamp = timeStamp;
        Source = source;
        EventId = eventId;
        EventKind = eventKind;
        Trigger = trigger;
        Severity = severity;
        EscalateTime = escalateTime;
        ToDoListId = toDoListId;
    }

    public HandlingEventId Id { get; }

    /// <summary>
    /// This is the event's own time. A notification built from it replaces it with the time of the
    /// action: a capture at 10:05 of an event from 10:00 gets TimeStamp 10:05.
    /// </summary>
    public DateTime TimeStamp { get; }

    /// <summary>
    /// Время до эскалации на текущем уровне; null - без эскалации
    /// </summary>
    public TimeSpan? EscalateTime { get; }

    public SourceDescription Source { get; }

    public AnalyticsEventId EventId { get; }

    public AnalyticsEventKind EventKind { get; }

    public TriggerIdentity Trigger { get; }

    public HandlingEventSeverity Severity { get; }

    public ToDoListId? ToDoListId { get; }
}
