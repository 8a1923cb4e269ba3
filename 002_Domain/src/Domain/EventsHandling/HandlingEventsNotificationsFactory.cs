/*
 * Builds each kind of HandlingEventNotification from a NewEventDescription plus the time of the
 * action, one static method per concrete type. Every method only forwards its arguments to the
 * matching constructor, which copies the event's fields and keeps the given time as TimeStamp.
 */
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Создаёт оповещения о действиях над обрабатываемым событием
/// </summary>
public static class HandlingEventsNotificationsFactory
{
    /// <summary>
    /// The comment may be null and is stored as OperatorComment unchanged.
    /// </summary>
    public static EventMarkedAsFalse MarkedAsFalse(NewEventDescription @event, DateTime time, UserIdentity @operator,
        string? comment) => new(@event, time, @operator, comment);

    public static EventMarkedAsDouble MarkedAsDouble(NewEventDescription @event, DateTime time, UserIdentity @operator,
        string? comment) => new(@event, time, @operator, comment);

    /// <summary>
    /// Takes no comment, since EventCaptured carries only the operator.
    /// </summary>
    public static EventCaptured Captured(NewEventDescription @event, DateTime time, UserIdentity @operator)
        => new(@event, time, @operator);

    public static EventReleased Released(NewEventDescription @event, DateTime time, UserIdentity @operator,
        string? comment) => new(@event, time, @operator, comment);

    public static EventProcessing Processing(NewEventDescription @event, DateTime time, UserIdentity @operator,
        string? comment) => new(@event, time, @operator, comment);

    public static EventHandled Handled(NewEventDescription @event, DateTime time, UserIdentity @operator,
        string? comment) => new(@event, time, @operator, comment);

    /// <summary>
    /// Expiry, escalation and push-out have no operator, so only the event and the time are passed
    /// on.
    /// </summary>
    public static EventReleasedBecauseOfExpired ReleasedBecauseOfExpired(NewEventDescription @event, DateTime time)
        => new(@event, time);

    public static EventEscalated Escalated(NewEventDescription @event, DateTime time) => new(@event, time);

    public static EventPushedOut PushedOut(NewEventDescription @event, DateTime time) => new(@event, time);
}
