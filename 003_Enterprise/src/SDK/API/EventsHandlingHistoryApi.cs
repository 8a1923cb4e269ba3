/*
 * Records that a search of handled events returns. Each event is one of three source shapes and
 * carries the steps taken on it as a list of step records. Both event and step records are
 * polymorphic under System.Text.Json, with no discriminator property name set, so each serialized
 * object carries a "$type" value equal to its record name. Renaming a record therefore changes the
 * wire format clients must read.
 */
using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.SDK.API.EventsHandlingHub;
using TelreRex.Enterprise.SDK.API.UsersApi;

namespace TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi;

/// <summary>
/// Search of handled events: null leaves a condition out.
/// </summary>
public sealed record GetEventsRequest(IReadOnlyList<TriggerId>? Triggers, IReadOnlyList<HandlingEventKind>? Actions, UserId? Operator,
    DateTime? Start, DateTime? End, string? Message);

/// <summary>
/// An event and what was done with it.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(AnalyticsServerHandlingEventHistory), nameof(AnalyticsServerHandlingEventHistory))]
[JsonDerivedType(typeof(VideoServerHandlingEventHistory), nameof(VideoServerHandlingEventHistory))]
[JsonDerivedType(typeof(InvalidHandlingEventHistory), nameof(InvalidHandlingEventHistory))]
public abstract record HandlingEventHistoryBase;

/// <summary>
/// ChannelId here is the generic ChannelId&lt;TServerId&gt; keyed by AnalyticsServerId, not the
/// non-generic ChannelId record of the events handling config API. EventArgs is a plain string.
/// </summary>
public sealed record AnalyticsServerHandlingEventHistory(HandlingEventId Id, DateTime TimeStamp, ChannelId<AnalyticsServerId> ChannelId,
    AnalyticsEventId EventId, AnalyticsEventKind EventKind, string EventArgs, TriggerIdentity Trigger,
    IReadOnlyList<HistoryActionBase> Actions) : HandlingEventHistoryBase;

/// <summary>
/// Same fields as the analytics variant except the server id type of the channel. Clients tell the
/// two apart only by the "$type" discriminator, not by shape.
/// </summary>
public sealed record VideoServerHandlingEventHistory(HandlingEventId Id, DateTime TimeStamp, ChannelId<VideoServerId> ChannelId,
    AnalyticsEventId EventId, AnalyticsEventKind EventKind, string EventArgs, TriggerIdentity Trigger,
    IReadOnlyList<HistoryActionBase> Actions) : HandlingEventHistoryBase;

/// <summary>
/// An event whose source can't be shown.
/// </summary>
public sealed record InvalidHandlingEventHistory(HandlingEventId Id, DateTime TimeStamp, TriggerIdentity Trigger,
    IReadOnlyList<HistoryActionBase> Actions) : HandlingEventHistoryBase;

/// <summary>
/// A step in the handling of an event.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(EventMarkedAsFalseAction), nameof(EventMarkedAsFalseAction))]
[JsonDerivedType(typeof(EventMarkedAsDoubleAction), nameof(EventMarkedAsDoubleAction))]
[JsonDerivedType(typeof(EventCapturedAction), nameof(EventCapturedAction))]
[JsonDerivedType(typeof(EventReleasedAction), nameof(EventReleasedAction))]
[JsonDerivedType(typeof(EventProcessingAction), nameof(EventProcessingAction))]
[JsonDerivedType(typeof(EventHandledAction), nameof(EventHandledAction))]
[JsonDerivedType(typeof(EventExpiredAction), nameof(EventExpiredAction))]
[JsonDerivedType(typeof(EventEscalatedAction), nameof(EventEscalatedAction))]
[JsonDerivedType(typeof(InvalidEventAction), nameof(InvalidEventAction))]
public abstract record HistoryActionBase;

/// <summary>
/// Steps taken by an operator carry the acting user as a UserDescription from the users API. The
/// comment is nullable here, although the hub methods that produce these steps take a non-nullable
/// comment string.
/// </summary>
public sealed record EventMarkedAsFalseAction(DateTime TimeStamp, UserDescription Operator, string? OperatorComment) : HistoryActionBase;

public sealed record EventMarkedAsDoubleAction(DateTime TimeStamp, UserDescription Operator, string? OperatorComment) : HistoryActionBase;

/// <summary>
/// Capturing records no comment, in line with the hub's CaptureEvent, which takes only the event
/// id.
/// </summary>
public sealed record EventCapturedAction(DateTime TimeStamp, UserDescription Operator) : HistoryActionBase;

public sealed record EventReleasedAction(DateTime TimeStamp, UserDescription Operator, string? OperatorComment) : HistoryActionBase;

public sealed record EventProcessingAction(DateTime TimeStamp, UserDescription Operator, string? OperatorComment) : HistoryActionBase;

public sealed record EventHandledAction(DateTime TimeStamp, UserDescription Operator, string? OperatorComment) : HistoryActionBase;

/// <summary>
/// Unlike the steps above, expiry and escalation carry no operator and no comment, only a time
/// stamp.
/// </summary>
public sealed record EventExpiredAction(DateTime TimeStamp) : HistoryActionBase;

/// <summary>
/// Same shape as EventExpiredAction, so on the wire only the discriminator separates them.
/// </summary>
public sealed record EventEscalatedAction(DateTime TimeStamp) : HistoryActionBase;

/// <summary>
/// A step of a kind that can't be shown.
/// </summary>
public sealed record InvalidEventAction(DateTime TimeStamp) : HistoryActionBase;
