using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Оповещение о действии над обрабатываемым событием; TimeStamp - время действия
/// </summary>
public abstract class HandlingEventNotification
{
    protected HandlingEventNotification(NewEventDescription @event, DateTime timeStamp)
    {
        Id = @event.Id;
        TimeStamp = timeStamp;
        EscalateTime = @event.EscalateTime;
        Source = @event.Source;
        EventId = @event.EventId;
        EventKind = @event.EventKind;
        Trigger = @event.Trigger;
        Severity = @event.Severity;
        ToDoListId = @event.ToDoListId;
    }

    public HandlingEventId Id { get; }

    public DateTime TimeStamp { get; }

    public TimeSpan? EscalateTime { get; }

    public SourceDescription Source { get; }

    public AnalyticsEventId EventId { get; }

    public AnalyticsEventKind EventKind { get; }

    public TriggerIdentity Trigger { get; }

    public HandlingEventSeverity Severity { get; }

    public ToDoListId? ToDoListId { get; }
}

/// <summary>
/// Оповещение о действии оператора с его комментарием
/// </summary>
public abstract class OperatorCommentedNotification(NewEventDescription @event, DateTime timeStamp, UserIdentity @operator, string? operatorComment)
    : HandlingEventNotification(@event, timeStamp)
{
    public UserIdentity Operator { get; } = @operator;

    public string? OperatorComment { get; } = operatorComment;
}

/// <summary>
/// Событие помечено как ложное
/// </summary>
public sealed class EventMarkedAsFalse(NewEventDescription @event, DateTime timeStamp, UserIdentity @operator, string? operatorComment)
    : OperatorCommentedNotification(@event, timeStamp, @operator, operatorComment);

/// <summary>
/// Событие помечено как повторное
/// </summary>
public sealed class EventMarkedAsDouble(NewEventDescription @event, DateTime timeStamp, UserIdentity @operator, string? operatorComment)
    : OperatorCommentedNotification(@event, timeStamp, @operator, operatorComment);

/// <summary>
/// Событие захвачено оператором
/// </summary>
public sealed class EventCaptured : HandlingEventNotification
{
    public EventCaptured(NewEventDescription @event, DateTime timeStamp, UserIdentity @operator)
        : base(@event, timeStamp)
    {
        Operator = @operator;
    }

    public UserIdentity Operator { get; }
}

/// <summary>
/// Событие освобождено оператором
/// </summary>
public sealed class EventReleased(NewEventDescription @event, DateTime timeStamp, UserIdentity @operator, string? operatorComment)
    : OperatorCommentedNotification(@event, timeStamp, @operator, operatorComment);

/// <summary>
/// Этап обработки события (комментарий оператора)
/// </summary>
public sealed class EventProcessing(NewEventDescription @event, DateTime timeStamp, UserIdentity @operator, string? operatorComment)
    : OperatorCommentedNotification(@event, timeStamp, @operator, operatorComment);

/// <summary>
/// Событие обработано
/// </summary>
public sealed class EventHandled(NewEventDescription @event, DateTime timeStamp, UserIdentity @operator, string? operatorComment)
    : OperatorCommentedNotification(@event, timeStamp, @operator, operatorComment);

/// <summary>
/// Событие освобождено, так как истекло время до эскалации
/// </summary>
public sealed class EventReleasedBecauseOfExpired : HandlingEventNotification
{
    public EventReleasedBecauseOfExpired(NewEventDescription @event, DateTime timeStamp)
        : base(@event, timeStamp)
    {
    }
}

/// <summary>
/// Событие эскалировано на следующий уровень
/// </summary>
public sealed class EventEscalated : HandlingEventNotification
{
    public EventEscalated(NewEventDescription @event, DateTime timeStamp)
        : base(@event, timeStamp)
    {
    }
}

/// <summary>
/// Событие вытеснено из активных более новыми (не сохраняется)
/// </summary>
public sealed class EventPushedOut : HandlingEventNotification
{
    public EventPushedOut(NewEventDescription @event, DateTime timeStamp)
        : base(@event, timeStamp)
    {
    }
}
