/*
 * Serves the events-handling history over HTTP: one event by id, the list of configured triggers,
 * and a filtered list of past events. A single event is looked up first in the events-handling
 * service's cache and converted directly from its notifications. Otherwise it is read from history
 * storage, like every filtered list, and converted action by action into SDK types. Storage-backed
 * conversion resolves each action's operator id to a user description through a per-request
 * UsersCache, while cached notifications already carry the operator identity. Failures are
 * collected in ErrorsList instances through reporters from the factory, and a null from storage or
 * conversion turns the collected errors into the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.FeatureManagement.Mvc;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi;
using Swashbuckle.AspNetCore.Annotations;
using HandlingEventKind = TelreRex.Enterprise.SDK.API.EventsHandlingHub.HandlingEventKind;
using UserDescription = TelreRex.Enterprise.SDK.API.UsersApi.UserDescription;
using HandlingEventHistoryBase = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.HandlingEventHistoryBase;
using HistoryActionBase = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.HistoryActionBase;
using EventMarkedAsFalseAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventMarkedAsFalseAction;
using EventMarkedAsDoubleAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventMarkedAsDoubleAction;
using EventCapturedAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventCapturedAction;
using EventReleasedAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventReleasedAction;
using EventProcessingAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventProcessingAction;
using EventHandledAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventHandledAction;
using EventEscalatedAction = TelreRex.Enterprise.SDK.API.EventsHandlingHistoryApi.EventEscalatedAction;

namespace TelreRex.Enterprise.Api.EventsHandling;

/// <summary>
/// Reachable only when the EventsHandling feature is enabled, and only for callers authenticated by
/// the Bearer or Negotiate scheme; routes resolve under api/eventsHandling/History.
/// </summary>
[FeatureGate("EventsHandling")]
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
[ApiController]
[Route("api/eventsHandling/[controller]")]
[SwaggerTag("EventsHandlingConfig")]
public sealed class HistoryController : ControllerBase
{
    private readonly IEventsHandlingHistoryStorage _historyStorage;
    private readonly IEventsHandlingService _eventsHandlingService;
    private readonly IEventsHandlingConfigStorage _configStorage;
        
    /// <summary>
    /// Used only by storage-backed conversions, through a UsersCache built for each request.
    /// </summary>
    private readonly IUsersRepository _usersRepository;

    /// <summary>
    /// Every reporter below comes from this factory; most are created around an ErrorsList that
    /// collects what they report.
    /// </summary>
    private readonly IWebApiReportersFactory _reportersFactory;

    public HistoryController(
        IEventsHandlingService eventsHandlingService,
        IEventsHandlingHistoryStorage historyStorage,
        IEventsHandlingConfigStorage configStorage,
        IUsersRepository usersRepository,
        ITypedWebApiReportersFactory<HistoryController> reportersFactory)
    {
        _eventsHandlingService = eventsHandlingService;
        _historyStorage = historyStorage;
        _configStorage = configStorage;
        _usersRepository = usersRepository;

        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Returns one event's history; eventId is bound from the route segment.
    /// </summary>
    [HttpGet("{eventId}"), UsedImplicitly]
    public async Task<ActionResult<HandlingEventHistoryBase>> GetEventHistoryAsync(HandlingEventId eventId, CancellationToken cancellationToken)
    {
        var errors = new ErrorsList();
        using (var reporter = _reportersFactory.CreateCommonReporter(errors))
        {
            // Cache hit: the event is converted synchronously from its notifications, without
            // touching storage or the users repository.
            if (_eventsHandlingService.TryGetCachedHistory(eventId, out EventFullDescription? @event))
                return Convert(@event, reporter);

            // A fresh list is handed to the storage reporter, so a failed lookup builds its result
            // only from what that reporter recorded.
            errors = new ErrorsList();
            using (var historyStorageReporter = _reportersFactory.CreateEventsHandlingHistoryReporter(errors))
            {
                var history = await _historyStorage.TryGetEvent(eventId, historyStorageReporter, cancellationToken);
                // Null means storage produced no event; the errors recorded by the storage
                // reporter decide the response.
                if (history is null)
                    return errors.BuildResult(default);

                // Both reporters below share this one list, so a failed conversion reports
                // user-lookup and conversion errors together.
                errors = new ErrorsList();
                using (var usersOperationReporter = _reportersFactory.CreateUsersOperationReporter(errors))
                using (var converterReporter = _reportersFactory.CreateCommonReporter(errors))
                {
                    var usersCache = new UsersCache(_usersRepository, usersOperationReporter);
                    // TryConvertAsync returns null only when it was cancelled, and it reports that
                    // before returning.
                    var result = await TryConvertAsync(history, usersCache.GetUserAsync, converterReporter, cancellationToken);
                    return result is null ? errors.BuildResult(default) : result;
                }
            }
        }
    }
    
    /// <summary>
    /// Lists every trigger identity the config storage returns; a null from storage becomes the
    /// reported errors.
    /// </summary>
    [HttpGet("availableTriggers"), UsedImplicitly]
    public async Task<ActionResult<IReadOnlyList<TriggerIdentity>>> GetTriggersAsync(CancellationToken cancellationToken)
    {
        var errors = new ErrorsList();
        using (var reporter = _reportersFactory.CreateRepositoryReporter(errors))
        {
            var triggers = await _configStorage.TryGetAllTriggersAsync(reporter, cancellationToken);
            return triggers is null ? errors.BuildResult(default) : Ok(triggers);
        }
    }

    /// <summary>
    /// The filter arrives as a required request body; each null field of GetEventsRequest leaves
    /// that dimension unfiltered.
    /// </summary>
    [HttpPost, UsedImplicitly]
    public async Task<ActionResult<IReadOnlyList<HandlingEventHistoryBase>>> GetEventsAsync([FromBody, BindRequired] GetEventsRequest getEventsRequest, CancellationToken cancellationToken)
    {
        // Passed to storage as a callback, so storage decides when the filters are applied to the
        // query it builds; every request field that is set adds one filter.
        void AddFilters(IHandlingEventsFilterBuilder filterBuilder)
        {
            if (getEventsRequest.Triggers != null)
                filterBuilder.FilterByTrigger(getEventsRequest.Triggers);

            if (getEventsRequest.Actions != null)
            {
                // All requested kinds go into one action filter; for example, Actions = [Captured,
                // Handled] calls IncludeCaptured and IncludeHandled on the same builder.
                filterBuilder.FilterByAction(actionFilterBuilder =>
                {
                    foreach (var action in getEventsRequest.Actions)
                    {
                        switch (action)
                        {
                            case HandlingEventKind.MarkedAsFalse:
                                actionFilterBuilder.IncludeFalse();
                                break;
                            case HandlingEventKind.MarkedAsDouble:
                                actionFilterBuilder.IncludeDouble();
                                break;
                            case HandlingEventKind.Captured:
                                actionFilterBuilder.IncludeCaptured();
                                break;
                            case HandlingEventKind.Released:
                                actionFilterBuilder.IncludeReleased();
                                break;
                            case HandlingEventKind.Processing:
                                actionFilterBuilder.IncludeProcess();
                                break;
                            case HandlingEventKind.Handled:
                                actionFilterBuilder.IncludeHandled();
                                break;
                            // Expired is the SDK name for an event that was released because it
                            // expired.
                            case HandlingEventKind.Expired:
                                actionFilterBuilder.IncludeReleaseBecauseOfExpired();
                                break;
                            case HandlingEventKind.Escalated:
                                actionFilterBuilder.IncludeEscalated();
                                break;
                            // A value outside the enum aborts the whole query through the builder
                            // and reports it, rather than being skipped.
                            default:
                                filterBuilder.Abort(reporter => reporter.UnsupportedEnumValue(action));
                                break;
                        }
                    }
                });
            }

            if (getEventsRequest.Operator != null)
                filterBuilder.FilterByOperator(getEventsRequest.Operator.Value);

            if (getEventsRequest.Start != null)
                filterBuilder.FilterByStart(getEventsRequest.Start.Value);

            if (getEventsRequest.End != null)
                filterBuilder.FilterByEnd(getEventsRequest.End.Value);

            if (getEventsRequest.Message != null)
                filterBuilder.FilterByMessage(getEventsRequest.Message);
        }

        var errors = new ErrorsList();
        using (var queryBuilderReporter = _reportersFactory.CreateQueryBuilderReporter(errors))
        {
            var eventEntries = await _historyStorage.TryGetHistoryAsync(AddFilters, queryBuilderReporter, cancellationToken);

            if (eventEntries is null)
                return errors.BuildResult(default);

            // Storage errors stay in the previous list; user lookups report into a new one.
            errors = new ErrorsList();
            using (var usersOperationReporter = _reportersFactory.CreateUsersOperationReporter(errors))
            {
                var usersCache = new UsersCache(_usersRepository, usersOperationReporter);
                // Capacity matches the entry count, but entries whose conversion returns null are
                // left out, so the response can be shorter than the storage result.
                var result = new List<HandlingEventHistoryBase>(eventEntries.Count);
                // Each entry gets its own converter reporter, created without an ErrorsList. The
                // one UsersCache is shared across all entries, so an operator already resolved for
                // an earlier entry is not fetched again.
                foreach (var entry in eventEntries)
                    using (var converterReporter = _reportersFactory.CreateCommonReporter())
                    {
                        var convertedEntry = await TryConvertAsync(entry, usersCache.GetUserAsync, converterReporter, cancellationToken);
                        if (convertedEntry is not null)
                            result.Add(convertedEntry);
                    }

                return result;
            }
        }
    }
    
    /// <summary>
    /// Memoizes user descriptions for one request. Only users the repository found are stored; an
    /// unknown id yields a description with UserName.Empty and is looked up again on each later
    /// call. For example, five actions by one existing operator cost one repository call, while
    /// five by a missing one cost five. It uses a plain Dictionary with no locking, so lookups are
    /// expected one at a time.
    /// </summary>
    private sealed class UsersCache
    {
        public UsersCache(IUsersRepository usersRepository, IUsersOperationReporter reporter)
        {
            _usersRepository = usersRepository;
            _usersOperationReporter = reporter;

            _cache = new Dictionary<UserId, UserDescription>();
        }

        /// <summary>
        /// Each repository call gets a wrapper that pairs the shared reporter with the requested
        /// id.
        /// </summary>
        public async ValueTask<UserDescription> GetUserAsync(UserId userId, CancellationToken cancellationToken) =>
            _cache.TryGetValue(userId, out var result)
                ? result
                : (await _usersRepository.TryGetUserByIdAsync(userId, new UserOperationReporterWrapper(userId, _usersOperationReporter), cancellationToken)) is { } user
                    ? _cache[userId] = new UserDescription(userId, user.UserIdentity.UserName)
                    : new UserDescription(userId, UserName.Empty);

        private IUsersRepository _usersRepository;
        private IUsersOperationReporter _usersOperationReporter;
        private readonly Dictionary<UserId, UserDescription> _cache;
    }

    /// <summary>
    /// Converts a stored history record to its SDK form. Actions are converted first, in order,
    /// each awaiting its operator lookup; cancellation during that step is reported and yields
    /// null, the only null result. Only HandlingEventHistory&lt;AnalyticsServerId&gt; maps to a
    /// typed history. Any other record type is reported as unsupported and still returned as
    /// InvalidHandlingEventHistory, keeping its id, timestamp, trigger and converted actions.
    /// </summary>
    private static async ValueTask<HandlingEventHistoryBase?> TryConvertAsync(
        Domain.EventsHandling.HandlingEventHistoryBase history,
        Func<UserId, CancellationToken, ValueTask<UserDescription>> getUserAsync,
        ICommonReporter reporter,
        CancellationToken cancellationToken)
    {
        IAsyncEnumerable<HistoryActionBase> ConvertActionsAsync()
        {
            // The token supplied by the enumeration is passed to each conversion, so cancelling
            // ToListAsync also reaches pending user lookups.
            return history.Actions.ToAsyncEnumerable().Select((a, ct) => ConvertAsync(a, getUserAsync, reporter, ct));
        }

        List<HistoryActionBase> convertedActions;
        try
        {
            convertedActions = await ConvertActionsAsync().ToListAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
            return null;
        }

        if (history is Domain.EventsHandling.HandlingEventHistory<AnalyticsServerId> analyticsServerHandlingHistory)
            return new AnalyticsServerHandlingEventHistory(
                history.Id,
                history.TimeStamp,
                analyticsServerHandlingHistory.ChannelId,
                analyticsServerHandlingHistory.EventId,
                analyticsServerHandlingHistory.EventKind,
                analyticsServerHandlingHistory.EventArgs,
                history.Trigger,
                convertedActions);

        reporter.UnsupportedType(history.GetType());

        return new InvalidHandlingEventHistory(
            history.Id,
            history.TimeStamp,
            history.Trigger,
            convertedActions);
    }

    /// <summary>
    /// Maps one stored action to its SDK counterpart. Operator-driven actions resolve the operator
    /// id through getUserAsync and keep the operator comment where the domain action has one; the
    /// capture action carries no comment. Expiry and escalation carry only a timestamp. An unknown
    /// action type is reported and kept as InvalidEventAction with its timestamp, so the timeline
    /// still has an entry at that point.
    /// </summary>
    private static async ValueTask<HistoryActionBase> ConvertAsync(Domain.EventsHandling.HistoryActionBase action, 
        Func<UserId, CancellationToken, ValueTask<UserDescription>> getUserAsync,
        ICommonReporter reporter,
        CancellationToken cancellationToken)
    {
        switch (action)
        {
            case Domain.EventsHandling.EventMarkedAsFalseAction marked:
                return new EventMarkedAsFalseAction(marked.TimeStamp, await getUserAsync(marked.Operator, cancellationToken), marked.OperatorComment);

            case Domain.EventsHandling.EventMarkedAsDoubleAction duplicatedtMarked:
                return new EventMarkedAsDoubleAction(duplicatedtMarked.TimeStamp, await getUserAsync(duplicatedtMarked.Operator, cancellationToken), duplicatedtMarked.OperatorComment);

            case Domain.EventsHandling.EventCapturedAction captured:
                return new EventCapturedAction(captured.TimeStamp, await getUserAsync(captured.Operator, cancellationToken));

            case Domain.EventsHandling.EventReleasedAction released:
                return new EventReleasedAction(released.TimeStamp, await getUserAsync(released.Operator, cancellationToken), released.OperatorComment);

            case Domain.EventsHandling.EventProcessingAction processing:
                return new EventProcessingAction(processing.TimeStamp, await getUserAsync(processing.Operator, cancellationToken), processing.OperatorComment);

            case Domain.EventsHandling.EventHandledAction handled:
                return new EventHandledAction(handled.TimeStamp, await getUserAsync(handled.Operator, cancellationToken), handled.OperatorComment);

            case Domain.EventsHandling.EventReleasedBecauseOfExpiredAction expiredRelease:
                return new EventExpiredAction(expiredRelease.TimeStamp);

            case Domain.EventsHandling.EventEscalatedAction escalated:
                return new EventEscalatedAction(escalated.TimeStamp);

            default:
                reporter.UnsupportedType(action.GetType());

                return new InvalidEventAction(action.TimeStamp);
        }
    }
        
    /// <summary>
    /// Converts a cached event from the events-handling service. Unlike TryConvertAsync, it needs
    /// no repository, because notifications already hold the operator's UserIdentity. The source
    /// server id picks the history type, analytics or video server, and the channel is rebuilt from
    /// that id and the source channel index. Any other server id is reported and becomes
    /// InvalidHandlingEventHistory.
    /// </summary>
    private static HandlingEventHistoryBase? Convert(EventFullDescription @event, ICommonReporter reporter)
    {
        var actions = new List<HistoryActionBase?>(
                @event.GetNotifications().Select(HistoryActionBase? (notification) =>
                {
                    switch (notification)
                    {
                        case EventMarkedAsFalse marked:
                            return new EventMarkedAsFalseAction(notification.TimeStamp, Convert(marked.Operator), marked.OperatorComment);

                        case EventMarkedAsDouble duplicatedMarked:
                            return new EventMarkedAsDoubleAction(notification.TimeStamp, Convert(duplicatedMarked.Operator), duplicatedMarked.OperatorComment);

                        case EventCaptured captured:
                            return new EventCapturedAction(notification.TimeStamp, Convert(captured.Operator));

                        case EventReleased released:
                            return new EventReleasedAction(notification.TimeStamp, Convert(released.Operator), released.OperatorComment);

                        case EventProcessing processing:
                            return new EventProcessingAction(notification.TimeStamp, Convert(processing.Operator), processing.OperatorComment);

                        case EventHandled handled:
                            return new EventHandledAction(notification.TimeStamp, Convert(handled.Operator), handled.OperatorComment);

                        case EventReleasedBecauseOfExpired expired:
                            return new EventExpiredAction(notification.TimeStamp);

                        case EventEscalated escalated:
                            return new EventEscalatedAction(notification.TimeStamp);

                        // A pushed-out notification has no history action; null marks it for
                        // removal by the Where filter below.
                        case EventPushedOut _:
                            return null;

                        // An unrecognized notification is still listed as InvalidEventAction, so
                        // its timestamp is not lost from the sequence.
                        default:
                            reporter.UnsupportedType(notification.GetType());
                            return new InvalidEventAction(notification.TimeStamp);
                    }
                }).Where(static a => a is not null));

        // Example: a source with a VideoServerId and channel index 2 yields
        // VideoServerHandlingEventHistory with ChannelId<VideoServerId>(that id, 2).
        return @event.Source.ServerId switch
        {
            AnalyticsServerId analyticsServerId =>
                new AnalyticsServerHandlingEventHistory(@event.Id,
                    @event.TimeStamp,
                    new ChannelId<AnalyticsServerId>(analyticsServerId, @event.Source.ChannelIndex),
                    @event.EventId,
                    @event.EventKind,
                    @event.EventArgs,
                    @event.Trigger,
                    actions),

            VideoServerId videoServerId =>
                new VideoServerHandlingEventHistory(@event.Id,
                    @event.TimeStamp,
                    new ChannelId<VideoServerId>(videoServerId, @event.Source.ChannelIndex),
                    @event.EventId,
                    @event.EventKind,
                    @event.EventArgs,
                    @event.Trigger,
                    actions),

            var wrongServerId =>
                wrongServerIdWrapper(wrongServerId),
        };

        // A local function, so the discard arm can both report the unexpected server id type and
        // produce a value inside the switch expression.
        InvalidHandlingEventHistory wrongServerIdWrapper(IServerId wrongServerId)
        {
            reporter.UnsupportedType(wrongServerId.GetType());

            return new InvalidHandlingEventHistory(@event.Id, @event.TimeStamp, @event.Trigger, actions);
        }
    }

    /// <summary>
    /// Copies the id and name straight from the identity, with no repository lookup.
    /// </summary>
    private static UserDescription Convert(UserIdentity user) => new (user.Id, user.UserName);
}
