using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.SDK.API.UsersApi;
using TelreRex.Enterprise.SDK.Core;

namespace TelreRex.Enterprise.SDK.API.EventsHandlingHub;

/// <summary>
/// Methods a client calls on the events handling hub (/hub/EventsHandling).
/// </summary>
public interface IEventsHandlingHub
{
    IAsyncEnumerable<HandlingEventDTO> StreamEvents(int historyDepth, CancellationToken cancellationToken);

    Task<WebRequiredResult<IReadOnlyList<HandlingEventDTO>>> GetUnhandledEvents(DateTime startTime, int count);

    Task<WebOperationResult> MarkEventAsFalse(HandlingEventId eventId, string comment);

    Task<WebOperationResult> MarkEventAsDouble(HandlingEventId eventId, string comment);

    Task<WebOperationResult> CaptureEvent(HandlingEventId eventId);

    Task<WebOperationResult> ReleaseEvent(HandlingEventId eventId, string comment);

    Task<WebOperationResult> SetEventProcessingStage(HandlingEventId eventId, string comment);

    Task<WebOperationResult> SetEventHandled(HandlingEventId eventId, string comment);
}

/// <summary>
/// Names of the methods the hub calls on its clients.
/// </summary>
public static class EventsHandlingHubClient
{
    public const string EventMarkedAsFalse = nameof(EventMarkedAsFalse);
    public const string EventMarkedAsDouble = nameof(EventMarkedAsDouble);
    public const string EventCaptured = nameof(EventCaptured);
    public const string EventReleased = nameof(EventReleased);
    public const string EventProcessing = nameof(EventProcessing);
    public const string EventHandled = nameof(EventHandled);
    public const string Error = nameof(Error);
}

/// <summary>
/// What happened to a handled event.
/// </summary>
public enum HandlingEventKind
{
    New,
    MarkedAsFalse,
    MarkedAsDouble,
    Captured,
    Released,
    Processing,
    Handled,
    Expired,
    Escalated,
    PushedOut,
}

/// <summary>
/// The kind of server an event came from.
/// </summary>
public enum ServerKind
{
    Analytics,
    Video,
}

/// <summary>
/// The source of an event.
/// </summary>
public sealed record SourceDescriptionDTO(ServerKind ServerKind, string ServerId, uint ChannelIndex, string? ChannelName);

/// <summary>
/// An event, or a change of its handling, sent to operators.
/// </summary>
public sealed record HandlingEventDTO(HandlingEventKind Kind, HandlingEventId Id, DateTime TimeStamp, TimeSpan? EscalateTime,
    SourceDescriptionDTO Source, AnalyticsEventId EventId, AnalyticsEventKind EventKind, TriggerIdentity Trigger,
    HandlingEventSeverity Severity, ToDoListId? ToDoListId, UserDescription? Operator, string? OperatorComment);
