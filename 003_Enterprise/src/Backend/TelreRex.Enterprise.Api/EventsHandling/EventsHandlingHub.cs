/*
 * A SignalR hub that admits authenticated users, streams their event history followed by live
 * events, and runs operator actions on events. OnConnectedAsync resolves the caller to a user,
 * adds the connection to a group named by that user's id, and registers the connection in the
 * connections manager. OnDisconnectedAsync removes that registration. Every other hub method looks
 * the user up through this mapping, so a connection that was denied gets an empty stream or a
 * UserNotFound failure. Action methods hand the service a callback from MessagesSender, which
 * converts each resulting notification to a DTO and broadcasts it to the receivers' groups.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API;
using TelreRex.Enterprise.SDK.API.EventsHandlingHub;
using TelreRex.Enterprise.SDK.Core;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Claims;

namespace TelreRex.Enterprise.Api.EventsHandling;

/// <summary>
/// Either a bearer token or Negotiate authentication admits a connection. The user lookup in
/// OnConnectedAsync still has to succeed before any hub method does real work.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
public class EventsHandlingHub : Hub, IEventsHandlingHub
{
    /// <summary>
    /// A 4-second limit is linked with the caller's token. It bounds the user lookup and group join
    /// during connect, and each broadcast in MessagesSender.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    private readonly IHubConnectionsManager _connectionsManager;
    private readonly IUsersRepository _usersRepository;
    private readonly IEventsHandlingService _service;
    /// <summary>
    /// Broadcasts go through the hub context rather than the hub's own Clients. The context can
    /// still send after this transient hub instance's call has returned.
    /// </summary>
    private readonly IHubContext<EventsHandlingHub> _hubContext;
    private readonly IHandlingEventsReportersFactory _reportersFactory;

    /// <summary>
    /// Binds one acting connection id so its broadcasts skip that connection. Each public method
    /// pairs one notification type with the client method of the same meaning, and its signature
    /// fits the callback shape the service methods take.
    /// </summary>
    private sealed class MessagesSender
    {
        private readonly IHubContext<EventsHandlingHub> _hubContext;
        private readonly string _connectionId;
        private readonly IHandlingEventsReportersFactory _reportersFactory;

        public MessagesSender(
            IHubContext<EventsHandlingHub> hubContext,
            string connectionId,
            IHandlingEventsReportersFactory reportersFactory
        )
        {
            _hubContext = hubContext;
            _connectionId = connectionId;
            _reportersFactory = reportersFactory;
        }

        public Task EventIsFalse(
            EventMarkedAsFalse @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken
        )
        {
            // The client method name comes from nameof on the client type, so renaming a client
            // method there changes the name sent here too.
            return SendAsyncInternal(nameof(EventsHandlingHubClient.EventMarkedAsFalse), @event, receivers, cancellationToken);
        }

        public Task EventIsDouble(
            EventMarkedAsDouble @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken
        )
        {
            return SendAsyncInternal(nameof(EventsHandlingHubClient.EventMarkedAsDouble), @event, receivers, cancellationToken);
        }

        public Task EventCaptured(
            EventCaptured @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken
        )
        {
            return SendAsyncInternal(nameof(EventsHandlingHubClient.EventCaptured), @event, receivers, cancellationToken);
        }

        public Task EventReleased(
            EventReleased @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken
        )
        {
            return SendAsyncInternal(nameof(EventsHandlingHubClient.EventReleased), @event, receivers, cancellationToken);
        }

        public Task EventProcessing(
            EventProcessing @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken
        )
        {
            return SendAsyncInternal(nameof(EventsHandlingHubClient.EventProcessing), @event, receivers, cancellationToken);
        }

        public Task EventHandled(
            EventHandled @event, IReadOnlyList<UserId> receivers, CancellationToken cancellationToken
        )
        {
            return SendAsyncInternal(nameof(EventsHandlingHubClient.EventHandled), @event, receivers, cancellationToken);
        }

        private async Task SendAsyncInternal(
            string methodName, HandlingEventNotification @event,
            IReadOnlyList<UserId> receivers, CancellationToken cancellationToken
        )
        {
            // The notification is converted once, and the same DTO goes to every receiver. An
            // unknown notification type throws here, before any send and outside the try, so the
            // exception reaches whoever invoked the callback.
            HandlingEventDTO dto = Convert(@event);

            using CancellationTokenSource timeout = new CancellationTokenSource(Timeout);
            using CancellationTokenSource combined = CancellationTokenSource.CreateLinkedTokenSource(
                timeout.Token, cancellationToken
            );

            List<Task> tasks = null;
            // Groups are named by the user id string, matching the names set in OnConnectedAsync.
            // GroupExcept leaves out the acting connection. For example, if user U has connections
            // A (acting) and B, only B receives the message, while all connections of other
            // receivers get it.
            foreach (UserId userId in receivers)
            {
                Task task = _hubContext.Clients.GroupExcept(userId.ToString(), _connectionId).SendAsync(
                    methodName, dto, combined.Token
                );

                // Sends that already finished successfully are not tracked. When every send
                // completes at once, or receivers is empty, no list is ever allocated.
                if (task.IsCompletedSuccessfully)
                    continue;

                tasks ??= new List<Task>();
                tasks.Add(task);
            }

            // A null list means nothing is pending, so the method returns without awaiting.
            if (tasks == null)
                return;

            try
            {
                // Awaiting WhenAll surfaces one exception from the set. Cancellation, including
                // the 4-second timeout, ends quietly. Any other failure is logged against the
                // acting connection instead of being thrown back into the service.
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            { }
            catch (Exception exception)
            {
                using ICommonReporter commonReporter = _reportersFactory.CreateCommonLogger<MessagesSender>(
                    _connectionId, LogLevel.Error, nameof(SendAsyncInternal)
                );

                commonReporter.UnknownError(exception);
            }
        }
    }

    /// <summary>
    /// A new sender is built for each operation, bound to the calling connection's id.
    /// </summary>
    private MessagesSender CreateMessagesSender(string connectionId)
    {
        return new MessagesSender(_hubContext, connectionId, _reportersFactory);
    }

    public EventsHandlingHub(
        IHubConnectionsManager connectionsManager,
        IUsersRepository usersRepository,
        IEventsHandlingService service,
        IHubContext<EventsHandlingHub> hubContext,
        IHandlingEventsReportersFactory reportersFactory
    )
    {
        _connectionsManager = connectionsManager;
        _usersRepository = usersRepository;
        _service = service;
        _hubContext = hubContext;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// There are three deny paths: no principal, no identity name, or no matching user. Each ends
    /// in DenyAsync and returns before any group join or registration.
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        if (Context.User == null)
        {
            // Deny uses only ConnectionAborted, not the 4-second timeout, because DenyAsync waits
            // 8 seconds and would always be cut off by the timeout.
            await DenyAsync(Context.ConnectionAborted);
            return;
        }

        string name = Context.User.Identity?.Name;
        if (name == null)
        {
            await DenyAsync(Context.ConnectionAborted);
            return;
        }

        using CancellationTokenSource timeout = new CancellationTokenSource(Timeout);
        using CancellationTokenSource combined = CancellationTokenSource.CreateLinkedTokenSource(
            timeout.Token, Context.ConnectionAborted
        );

        UserName userName = UserName.Parse(name);
        using IUserOperationReporter reporter = _reportersFactory.CreateUserOperationReporter(
            userName, LogLevel.Error, nameof(OnConnectedAsync)
        );

        UserDescription user;
        // A user id claim, when present, is preferred. Lookup by name is the fallback when the id
        // cannot be read from the principal.
        if (ClaimsIdentityHelper.TryGetUserId(Context.User, out UserId? userId))
            user = await _usersRepository.TryGetUserByIdAsync(userId.Value, reporter, combined.Token);
        else
            user = await _usersRepository.TryGetUserByNameAsync(userName, reporter, combined.Token);

        if (user == null)
        {
            await DenyAsync(Context.ConnectionAborted);
            return;
        }

        // The group name is the user id string, which is exactly what MessagesSender targets.
        // Joining the group is what lets this connection receive broadcasts about the user's
        // events.
        await Groups.AddToGroupAsync(Context.ConnectionId, user.UserIdentity.Id.ToString(), combined.Token);
        await base.OnConnectedAsync();

        // Registration is the last step. If the lookup or group join throws or times out, the
        // connection is never registered, and every later call sees UserNotFound.
        _connectionsManager.AddUserConnection(Context.ConnectionId, user.UserIdentity);
    }

    /// <summary>
    /// Sends the localized UserNotFound text through the client's Error method, waits 8 seconds,
    /// and then aborts the connection, so the message goes out before the connection drops. If the
    /// client leaves first, the cancellation ends quietly; other errors are logged under
    /// OnConnectedAsync's name.
    /// </summary>
    private async Task DenyAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _hubContext.Clients.Client(Context.ConnectionId).SendAsync(
                nameof(EventsHandlingHubClient.Error), _reportersFactory.Localization.UserNotFound,
                cancellationToken
            );

            await Task.Delay(TimeSpan.FromSeconds(8), cancellationToken);

            Context.Abort();
        }
        catch (OperationCanceledException)
        { }
        catch (Exception exception)
        {
            using ICommonReporter commonReporter = _reportersFactory.CreateCommonLogger<EventsHandlingHub>(
                Context.ConnectionId, LogLevel.Error, nameof(OnConnectedAsync)
            );

            commonReporter.UnknownError(exception);
        }
    }

    /// <summary>
    /// The removed user is discarded. Removal happens before the base call, so a stale mapping does
    /// not outlive the connection.
    /// </summary>
    public override Task OnDisconnectedAsync(Exception exception)
    {
        _connectionsManager.RemoveUserConnection(Context.ConnectionId, out _);

        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Returns an empty stream for an unregistered connection. Otherwise the stream yields
    /// historyDepth's worth of history first, then live new events and notifications interleaved in
    /// arrival order. Because of Concat, the merged live part starts only after the history has
    /// been fully yielded.
    /// </summary>
    public IAsyncEnumerable<HandlingEventDTO> StreamEvents(
        int historyDepth, CancellationToken cancellationToken
    )
    {
        if (!_connectionsManager.TryGetUser(Context.ConnectionId, out UserIdentity user))
            return AsyncEnumerable.Empty<HandlingEventDTO>();

        // Each historic event expands into its New DTO followed by one DTO per recorded
        // notification.
        IEnumerable<HandlingEventDTO> history = _service.GetHistoryFor(user.Id, historyDepth)
            .SelectMany(ConvertWithActions);

        IAsyncEnumerable<HandlingEventDTO> newEvents = _service.StreamNewEventsFor(user.Id, cancellationToken)
            .Select(Convert);

        IAsyncEnumerable<HandlingEventDTO> notifications = _service.StreamNotificationsFor(user.Id, cancellationToken)
            .Select(Convert);

        IAsyncEnumerable<HandlingEventDTO> fromHistory = history.ToAsyncEnumerable();
        IAsyncEnumerable<HandlingEventDTO> common = AsyncEnumerableEx.Merge(
            newEvents, notifications
        );

        return fromHistory.Concat(common);
    }

    /// <summary>
    /// The service query is cancelled when the connection aborts. The expanded DTOs are
    /// materialized with ToList, so the whole result is built before it is returned.
    /// </summary>
    public async Task<WebRequiredResult<IReadOnlyList<HandlingEventDTO>>> GetUnhandledEvents(
        DateTime startTime, int count
    )
    {
        if (!_connectionsManager.TryGetUser(Context.ConnectionId, out UserIdentity user))
        {
            return WebRequiredResult<IReadOnlyList<HandlingEventDTO>>.OnFailure(
                new[] { _reportersFactory.Localization.UserNotFound }
            );
        }

        IReadOnlyList<EventFullDescription> events = await _service.GetUnhandledEventsAsync(
            user.Id, startTime, count, Context.ConnectionAborted
        );

        return WebRequiredResult<IReadOnlyList<HandlingEventDTO>>.OnSuccess(
            events.SelectMany(ConvertWithActions).ToList()
        );
    }

    public Task<WebOperationResult> MarkEventAsFalse(
        HandlingEventId eventId, string comment
    )
    {
        // MarkEventAsFalse, like the other action methods, passes a method group of a fresh
        // MessagesSender as the service's notification callback, together with the caller's
        // comment.
        return DoEventOperation(
            eventId,
            (id, user, reporter) => _service.MarkEventAsFalse(
                id, user, comment, CreateMessagesSender(Context.ConnectionId).EventIsFalse, reporter
            ),
            nameof(MarkEventAsFalse)
        );
    }

    public Task<WebOperationResult> MarkEventAsDouble(
        HandlingEventId eventId, string comment
    )
    {
        return DoEventOperation(
            eventId,
            (id, user, reporter) => _service.MarkEventAsDouble(
                id, user, comment, CreateMessagesSender(Context.ConnectionId).EventIsDouble, reporter
            ),
            nameof(MarkEventAsDouble)
        );
    }

    public Task<WebOperationResult> CaptureEvent(HandlingEventId eventId)
    {
        return DoEventOperation(
            eventId,
            (id, user, reporter) => _service.CaptureEvent(
                id, user, CreateMessagesSender(Context.ConnectionId).EventCaptured, reporter
            ),
            nameof(CaptureEvent)
        );
    }

    public Task<WebOperationResult> ReleaseEvent(
        HandlingEventId eventId, string comment
    )
    {
        return DoEventOperation(
            eventId,
            (id, user, reporter) => _service.ReleaseEvent(
                id, user, comment, CreateMessagesSender(Context.ConnectionId).EventReleased, reporter
            ),
            nameof(ReleaseEvent)
        );
    }

    /// <summary>
    /// The processing stage is recorded through AddEventHandlingComment, and other clients are told
    /// through the EventProcessing broadcast.
    /// </summary>
    public Task<WebOperationResult> SetEventProcessingStage(
        HandlingEventId eventId, string comment
    )
    {
        return DoEventOperation(
            eventId,
            (id, user, reporter) => _service.AddEventHandlingComment(
                id, user, comment, CreateMessagesSender(Context.ConnectionId).EventProcessing, reporter
            ),
            nameof(SetEventProcessingStage)
        );
    }

    public Task<WebOperationResult> SetEventHandled(
        HandlingEventId eventId, string comment
    )
    {
        return DoEventOperation(
            eventId,
            (id, user, reporter) => _service.SetEventHandled(
                id, user, comment, CreateMessagesSender(Context.ConnectionId).EventHandled, reporter
            ),
            nameof(SetEventHandled)
        );
    }

    /// <summary>
    /// Runs the operation synchronously and wraps its result in a completed task. The reporter
    /// writes errors into errorsList, created with capacity 16. A true result gives success; false
    /// gives failure carrying every collected error. The reporter is disposed only after the
    /// operation returns. Callers pass their method name explicitly, so CallerMemberName is just
    /// the fallback.
    /// </summary>
    private Task<WebOperationResult> DoEventOperation(
        HandlingEventId eventId, Func<HandlingEventId, UserIdentity, IEventsHandlingReporter, bool> operation,
        [CallerMemberName] string method = ""
    )
    {
        if (!_connectionsManager.TryGetUser(Context.ConnectionId, out UserIdentity user))
        {
            return Task.FromResult(WebOperationResult.OnFailure(
                new[] { _reportersFactory.Localization.UserNotFound }
            ));
        }

        ErrorsList errorsList = new ErrorsList(16);

        using IEventsHandlingReporter reporter = _reportersFactory.CreateEventsHandlingReporter(
            eventId, user.Id, errorsList, LogLevel.Error, method
        );

        return Task.FromResult(
            operation(eventId, user, reporter)
                ? WebOperationResult.OnSuccess()
                : WebOperationResult.OnFailure(errorsList.GetErrors())
        );
    }

    /// <summary>
    /// The cast selects the NewEventDescription overload of Convert for the leading item. The
    /// result is one New DTO, then the event's notifications in the order GetNotifications yields
    /// them.
    /// </summary>
    private static IEnumerable<HandlingEventDTO> ConvertWithActions(EventFullDescription @event)
    {
        HandlingEventDTO first = Convert((NewEventDescription)@event);

        IEnumerable<HandlingEventDTO> notifications = @event.GetNotifications()
            .Select(Convert);

        return Enumerable.Repeat(first, 1).Concat(notifications);
    }

    /// <summary>
    /// A new event has no operator or comment yet, so both trailing fields are null.
    /// </summary>
    private static HandlingEventDTO Convert(NewEventDescription @event)
    {
        SourceDescriptionDTO sourceDescription = Convert(@event.Source);

        return new HandlingEventDTO(
            HandlingEventKind.New, @event.Id, @event.TimeStamp, @event.EscalateTime,
            sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
            @event.ToDoListId, null, null
        );
    }

    /// <summary>
    /// Each notification subtype maps to one HandlingEventKind. Captured carries an operator but no
    /// comment. Expired, Escalated and PushedOut carry neither. Any other subtype throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static HandlingEventDTO Convert(HandlingEventNotification @event)
    {
        SourceDescriptionDTO sourceDescription = Convert(@event.Source);

        switch (@event)
        {
            case EventMarkedAsFalse eventMarkedAsFalse:
                return new HandlingEventDTO(
                    HandlingEventKind.MarkedAsFalse, @event.Id, @event.TimeStamp, @event.EscalateTime,
                    sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
                    @event.ToDoListId, Convert(eventMarkedAsFalse.Operator), eventMarkedAsFalse.OperatorComment
                );

            case EventMarkedAsDouble eventMarkedAsDouble:
                return new HandlingEventDTO(
                    HandlingEventKind.MarkedAsDouble, @event.Id, @event.TimeStamp, @event.EscalateTime,
                    sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
                    @event.ToDoListId, Convert(eventMarkedAsDouble.Operator), eventMarkedAsDouble.OperatorComment
                );

            case EventCaptured eventCaptured:
                return new HandlingEventDTO(
                    HandlingEventKind.Captured, @event.Id, @event.TimeStamp, @event.EscalateTime,
                    sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
                    @event.ToDoListId, Convert(eventCaptured.Operator), null
                );

            case EventReleased eventReleased:
                return new HandlingEventDTO(
                    HandlingEventKind.Released, @event.Id, @event.TimeStamp, @event.EscalateTime,
                    sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
                    @event.ToDoListId, Convert(eventReleased.Operator), eventReleased.OperatorComment
                );

            case EventProcessing eventProcessing:
                return new HandlingEventDTO(
                    HandlingEventKind.Processing, @event.Id, @event.TimeStamp, @event.EscalateTime,
                    sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
                    @event.ToDoListId, Convert(eventProcessing.Operator), eventProcessing.OperatorComment
                );

            case EventHandled eventHandled:
                return new HandlingEventDTO(
                    HandlingEventKind.Handled, @event.Id, @event.TimeStamp, @event.EscalateTime,
                    sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
                    @event.ToDoListId, Convert(eventHandled.Operator), eventHandled.OperatorComment
                );

            case EventReleasedBecauseOfExpired:
                return new HandlingEventDTO(
                    HandlingEventKind.Expired, @event.Id, @event.TimeStamp, @event.EscalateTime,
                    sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
                    @event.ToDoListId, null, null
                );

            case EventEscalated:
                return new HandlingEventDTO(
                    HandlingEventKind.Escalated, @event.Id, @event.TimeStamp, @event.EscalateTime,
                    sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
                    @event.ToDoListId, null, null
                );

            case EventPushedOut:
                return new HandlingEventDTO(
                    HandlingEventKind.PushedOut, @event.Id, @event.TimeStamp, @event.EscalateTime,
                    sourceDescription, @event.EventId, @event.EventKind, @event.Trigger, @event.Severity,
                    @event.ToDoListId, null, null
                );

            default:
                throw new ArgumentOutOfRangeException(nameof(@event));
        }
    }

    /// <summary>
    /// The server id's runtime type selects the ServerKind, either analytics or video. Any other id
    /// type throws. The id itself is sent as its string form.
    /// </summary>
    private static SourceDescriptionDTO Convert(SourceDescription @event)
    {
        ServerKind serverKind;
        switch (@event.ServerId)
        {
            case AnalyticsServerId:
                serverKind = ServerKind.Analytics;
                break;

            case VideoServerId:
                serverKind = ServerKind.Video;
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(@event));
        }

        return new SourceDescriptionDTO(
            serverKind, @event.ServerId.ToString(), @event.ChannelIndex, @event.ChannelName
        );
    }

    /// <summary>
    /// The SDK user description is written in full because its namespace is not imported. The
    /// unqualified UserDescription name refers to the type returned by the user lookup in
    /// OnConnectedAsync.
    /// </summary>
    private static TelreRex.Enterprise.SDK.API.UsersApi.UserDescription Convert(UserIdentity @operator)
    {
        return new TelreRex.Enterprise.SDK.API.UsersApi.UserDescription(@operator.Id, @operator.UserName);
    }
}
