/*
 * Records one entry of an event's handling journal, each tied to the time of the action and, for
 * operator actions, the operator's UserId and optional comment. Each record mirrors one
 * notification type from HandlingEventNotification.cs, except EventPushedOut, which its own
 * comment marks as not stored.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Действие над событием в журнале обработки
/// </summary>
public abstract record HistoryActionBase(DateTime TimeStamp);

public sealed record EventMarkedAsFalseAction(DateTime TimeStamp, UserId Operator, string? OperatorComment)
    : HistoryActionBase(TimeStamp);

public sealed record EventMarkedAsDoubleAction(DateTime TimeStamp, UserId Operator, string? OperatorComment)
    : HistoryActionBase(TimeStamp);

/// <summary>
/// No comment field: capture carries only the operator, as EventCaptured does.
/// </summary>
public sealed record EventCapturedAction(DateTime TimeStamp, UserId Operator)
    : HistoryActionBase(TimeStamp);

public sealed record EventReleasedAction(DateTime TimeStamp, UserId Operator, string? OperatorComment)
    : HistoryActionBase(TimeStamp);

public sealed record EventProcessingAction(DateTime TimeStamp, UserId Operator, string? OperatorComment)
    : HistoryActionBase(TimeStamp);

public sealed record EventHandledAction(DateTime TimeStamp, UserId Operator, string? OperatorComment)
    : HistoryActionBase(TimeStamp);

public sealed record EventReleasedBecauseOfExpiredAction(DateTime TimeStamp)
    : HistoryActionBase(TimeStamp);

public sealed record EventEscalatedAction(DateTime TimeStamp)
    : HistoryActionBase(TimeStamp);
