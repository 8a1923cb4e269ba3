/*
 * Declares the operator-facing side of event handling: history and unhandled events per user, live
 * streams of new events and notifications, and the actions an operator takes on one event. Each
 * action returns a bool and reports why it was refused through IEventsHandlingReporter. Each also
 * gets a typed notify delegate that is handed the notification and the UserIds to send it to.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Сервис обработки событий операторами
/// </summary>
public interface IEventsHandlingService
{
    IReadOnlyList<EventFullDescription> GetHistoryFor(UserId userId, int historyDepth);

    IAsyncEnumerable<NewEventDescription> StreamNewEventsFor(UserId userId, CancellationToken cancellationToken);

    IAsyncEnumerable<HandlingEventNotification> StreamNotificationsFor(UserId userId, CancellationToken cancellationToken);

    Task<IReadOnlyList<EventFullDescription>> GetUnhandledEventsAsync(UserId userId, DateTime startTime, int count,
        CancellationToken cancellationToken);

    /// <summary>
    /// NotNullWhen(true) lets callers use the event without a null check after a true result.
    /// </summary>
    bool TryGetCachedHistory(HandlingEventId eventId, [NotNullWhen(true)] out EventFullDescription? @event);

    bool MarkEventAsFalse(HandlingEventId eventId, UserIdentity user, string? comment, NotifyEventIsFalseAction notify,
        IEventsHandlingReporter reporter);

    bool MarkEventAsDouble(HandlingEventId eventId, UserIdentity user, string? comment, NotifyEventIsDoubleAction notify,
        IEventsHandlingReporter reporter);

    /// <summary>
    /// No comment here, matching EventCaptured, which has no OperatorComment.
    /// </summary>
    bool CaptureEvent(HandlingEventId eventId, UserIdentity user, NotifyEventCapturedAction notify,
        IEventsHandlingReporter reporter);

    bool ReleaseEvent(HandlingEventId eventId, UserIdentity user, string? comment, NotifyEventReleasedAction notify,
        IEventsHandlingReporter reporter);

    /// <summary>
    /// Here and in SetEventHandled the comment is a non-nullable string, unlike in the other
    /// actions.
    /// </summary>
    bool AddEventHandlingComment(HandlingEventId eventId, UserIdentity user, string comment,
        NotifyEventProcessingAction notify, IEventsHandlingReporter reporter);

    bool SetEventHandled(HandlingEventId eventId, UserIdentity user, string comment, NotifyEventHandledAction notify,
        IEventsHandlingReporter reporter);
}
