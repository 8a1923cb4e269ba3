using System;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

public abstract class HistoryActionBaseDTO
{
    public Guid Id { get; init; }
    
    /// <summary>
    /// Nullable, so an action row can exist without a parent entry; every Create here fills it from
    /// HandlingEventId.InternalId.
    /// </summary>
    public Guid? HistoryEntryId { get; init; }
    public HandlingEventHistoryDTO HistoryEntry { get; init; }
    public LocalDateTime TimeStamp { get; init; }
    public Guid OperatorId { get; init; }
    
    /// <summary>
    /// Left unset by the captured, expired-release and escalation actions, whose domain objects
    /// take no comment.
    /// </summary>
    public string? Comment { get; init; }

    public string Discriminator { get; init; }
    
    /// <summary>
    /// Each subclass maps back to its own domain action type; Id, HistoryEntry and Discriminator
    /// are not passed on.
    /// </summary>
    public abstract HistoryActionBase ToDomainObject();
}

public class EventMarkedAsFalseActionDTO : HistoryActionBaseDTO
{
    public static EventMarkedAsFalseActionDTO Create(HandlingEventId historyEntryId, LocalDateTime timeStamp, UserId @operator, string? comment) =>
        new() { HistoryEntryId = historyEntryId.InternalId, TimeStamp = timeStamp, OperatorId = @operator.InternalId, Comment = comment };

    /// <summary>
    /// ToDateTimeUnspecified keeps the same date and time but yields DateTimeKind.Unspecified, so
    /// callers must not read the result as UTC or local time.
    /// </summary>
    public override HistoryActionBase ToDomainObject() => new EventMarkedAsFalseAction(TimeStamp.ToDateTimeUnspecified(), new UserId(OperatorId), Comment);
}

public class EventMarkedAsDoubleActionDTO : HistoryActionBaseDTO
{
    public static EventMarkedAsDoubleActionDTO Create(HandlingEventId historyEntryId, LocalDateTime timeStamp, UserId @operator, string? comment) =>
        new() { HistoryEntryId = historyEntryId.InternalId, TimeStamp = timeStamp, OperatorId = @operator.InternalId, Comment = comment };

    public override HistoryActionBase ToDomainObject() => new EventMarkedAsDoubleAction(TimeStamp.ToDateTimeUnspecified(), new UserId(OperatorId), Comment);
}

public class EventCapturedActionDTO : HistoryActionBaseDTO
{
    /// <summary>
    /// Capturing an event records no comment, unlike the false, double, released, processing and
    /// handled actions.
    /// </summary>
    public static EventCapturedActionDTO Create(HandlingEventId historyEntryId, LocalDateTime timeStamp, UserId @operator) =>
        new() { HistoryEntryId = historyEntryId.InternalId, TimeStamp = timeStamp, OperatorId = @operator.InternalId };

    public override HistoryActionBase ToDomainObject() => new EventCapturedAction(TimeStamp.ToDateTimeUnspecified(), new UserId(OperatorId));
}

public class EventReleasedActionDTO : HistoryActionBaseDTO
{
    public static EventReleasedActionDTO Create(HandlingEventId historyEntryId, LocalDateTime timeStamp, UserId @operator, string? comment) =>
        new() { HistoryEntryId = historyEntryId.InternalId, TimeStamp = timeStamp, OperatorId = @operator.InternalId, Comment = comment };

    public override HistoryActionBase ToDomainObject() => new EventReleasedAction(TimeStamp.ToDateTimeUnspecified(), new UserId(OperatorId), Comment);
}

public class EventProcessingActionDTO : HistoryActionBaseDTO
{
    public static EventProcessingActionDTO Create(HandlingEventId historyEntryId, LocalDateTime timeStamp, UserId @operator, string? comment) =>
        new() { HistoryEntryId = historyEntryId.InternalId, TimeStamp = timeStamp, OperatorId = @operator.InternalId, Comment = comment };

    public override HistoryActionBase ToDomainObject() => new EventProcessingAction(TimeStamp.ToDateTimeUnspecified(), new UserId(OperatorId), Comment);
}

public class EventHandledActionDTO : HistoryActionBaseDTO
{
    public static EventHandledActionDTO Create(HandlingEventId historyEntryId, LocalDateTime timeStamp, UserId @operator, string? comment) =>
        new() { HistoryEntryId = historyEntryId.InternalId, TimeStamp = timeStamp, OperatorId = @operator.InternalId, Comment = comment };

    public override HistoryActionBase ToDomainObject() => new EventHandledAction(TimeStamp.ToDateTimeUnspecified(), new UserId(OperatorId), Comment);
}

public class EventReleasedBecauseOfExpiredActionDTO : HistoryActionBaseDTO
{
    /// <summary>
    /// Raised without an operator: only the entry id and time are stored, and the domain object
    /// gets only the time.
    /// </summary>
    public static EventReleasedBecauseOfExpiredActionDTO Create(HandlingEventId historyEntryId, LocalDateTime timeStamp) =>
        new() { HistoryEntryId = historyEntryId.InternalId, TimeStamp = timeStamp };

    public override HistoryActionBase ToDomainObject() => new EventReleasedBecauseOfExpiredAction(TimeStamp.ToDateTimeUnspecified());
}

public class EventEscalatedActionDTO : HistoryActionBaseDTO
{
    /// <summary>
    /// Like the expired release, escalation records no operator or comment.
    /// </summary>
    public static EventEscalatedActionDTO Create(HandlingEventId historyEntryId, LocalDateTime timeStamp) =>
        new() { HistoryEntryId = historyEntryId.InternalId, TimeStamp = timeStamp };

    public override HistoryActionBase ToDomainObject() => new EventEscalatedAction(TimeStamp.ToDateTimeUnspecified());
}
