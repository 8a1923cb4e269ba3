/*
 * Defines one delegate per operator action. Each takes its specific notification type, the list of
 * receiving UserIds and a cancellation token, and returns a Task.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.EventsHandling;

// Делегаты оповещения пользователей о действии над событием

public delegate Task NotifyEventIsFalseAction(EventMarkedAsFalse notification, IReadOnlyList<UserId> receivers,
    CancellationToken cancellationToken);

/// <summary>
/// Typed per notification, so a capture notification cannot be passed to a handler for doubles.
/// </summary>
public delegate Task NotifyEventIsDoubleAction(EventMarkedAsDouble notification, IReadOnlyList<UserId> receivers,
    CancellationToken cancellationToken);

public delegate Task NotifyEventCapturedAction(EventCaptured notification, IReadOnlyList<UserId> receivers,
    CancellationToken cancellationToken);

public delegate Task NotifyEventReleasedAction(EventReleased notification, IReadOnlyList<UserId> receivers,
    CancellationToken cancellationToken);

public delegate Task NotifyEventProcessingAction(EventProcessing notification, IReadOnlyList<UserId> receivers,
    CancellationToken cancellationToken);

/// <summary>
/// Expiry, escalation and push-out have no delegate here.
/// </summary>
public delegate Task NotifyEventHandledAction(EventHandled notification, IReadOnlyList<UserId> receivers,
    CancellationToken cancellationToken);
