/*
 * Turns analytics events that match configured triggers into tracked handling events, routes them
 * to the users of configured roles, and lets operators capture, release, comment on, mark or close
 * them. OnNewEvent filters events by silence and trigger and queues them for one background loop,
 * which tries to persist each event, resolves the users of the lowest-priority existing role and
 * pushes the description to their subscription channels. Operator actions go through a
 * lock-guarded state object per event; each resulting notification is broadcast at once and also
 * queued for a second loop that stores it. A one-second timer releases expired captures, escalates
 * events to the next role and trims the oldest events above a limit. Instances come from
 * CreateNewAsync, which replays stored history, and DisposeAsync stops the timer, the loops and
 * open streams.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.EventsHandling;

/// <summary>
/// Instances run two background loops and a timer from construction onward, so they need
/// DisposeAsync to stop them.
/// </summary>
public class HandlingEventsDispatcher : IAsyncDisposable
{
    /// <summary>
    /// Options for every per-subscriber stream channel: up to 100 items, and when a slow reader
    /// lets it fill, the oldest item is discarded so a write never waits. The flags declare one
    /// producer and one consumer per channel.
    /// </summary>
    private static readonly BoundedChannelOptions UserChannelOptions = new BoundedChannelOptions(UserChannelCapacity)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleWriter = true,
        SingleReader = true,
    };

    /// <summary>
    /// Queue between OnNewEvent and ProcessNewEventsQueue: any number of writers and one reader,
    /// and a full queue drops its oldest pending trigger instead of blocking the caller.
    /// </summary>
    private static readonly BoundedChannelOptions NewEventsChannelOptions = new BoundedChannelOptions(NewEventsChannelCapacity)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
    };

    /// <summary>
    /// Queue between StoreAndBroadcast and StoreNotifications, with the same drop-oldest behaviour
    /// but a larger buffer.
    /// </summary>
    private static readonly BoundedChannelOptions NotificationsToStoreChannelOptions = new BoundedChannelOptions(NotificationsToStoreChannelCapacity)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
    };

    /// <summary>
    /// Upper bound for each history-writer call, whether adding an event or a notification, so a
    /// stalled store cannot hold a background loop indefinitely.
    /// </summary>
    private static readonly TimeSpan HistoryWriterTimeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Bound for the role lookups of one escalation tick and for each user lookup in UsersCache.
    /// </summary>
    private static readonly TimeSpan RepositoryTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// These capacities also drive the queue warnings: for 100, a count of 100 logs overflow and 50
    /// through 99 log half full.
    /// </summary>
    private const int UserChannelCapacity = 100;
    private const int NewEventsChannelCapacity = 100;
    private const int NotificationsToStoreChannelCapacity = 1000;

    /// <summary>
    /// Not readonly because ApplyConfig swaps the whole reference; readers pick up the new groups
    /// on their next pass.
    /// </summary>
    private Domain.EventsHandling.Config _config;
    private readonly ILocalTimeService _timeService;
    private readonly ITitlesCache<AnalyticsServerId> _titlesCache;
    private readonly IEventsHandlingHistoryWriter _historyWriter;
    private readonly IUsersRepository _usersRepository;
    private readonly RolesCache _rolesCache;
    private readonly IHandlingEventsReportersFactory _reportersFactory;
    private readonly IHandlingEventsDispatcherLogger _logger;

    /// <summary>
    /// Events still being handled, keyed by handling id. Entries leave when marked false or double,
    /// when handled, or when pushed out by the size limit; the escalation timer walks this set on
    /// every tick.
    /// </summary>
    private readonly ConcurrentDictionary<HandlingEventId, TriggeredEventState<AnalyticsServerId>> _activeEvents = new();

    /// <summary>
    /// Triggered events waiting for persistence and role resolution; OnNewEvent writes,
    /// ProcessNewEventsQueue reads.
    /// </summary>
    private readonly Channel<TriggeredEventContext<AnalyticsServerId>> _newAnalyticsEvents;

    /// <summary>
    /// Per-user subscribers for newly routed or escalated event descriptions, feeding
    /// StreamNewEventsFor.
    /// </summary>
    private readonly ChannelsCollection<NewEventDescription> _newEventsChannels = new();
    /// <summary>
    /// Per-user subscribers for state-change notifications, feeding StreamNotificationsFor.
    /// </summary>
    private readonly ChannelsCollection<HandlingEventNotification> _notificationsChannels = new();

    /// <summary>
    /// Notifications awaiting persistence by StoreNotifications; the broadcast to users does not
    /// wait for this.
    /// </summary>
    private readonly Channel<HandlingEventNotification> _notificationsToStore;

    /// <summary>
    /// Tracks triggers silenced after an event is handled: OnNewEvent consults it,
    /// TrySetEventHandled feeds it and the timer prunes it.
    /// </summary>
    private readonly SilentPeriodLogic _silenceLogic;

    /// <summary>
    /// Cap on the active set; the escalation check removes the oldest events until the count is at
    /// or below this value.
    /// </summary>
    private uint MaxActiveEventsCount { get; }

    /// <summary>
    /// Cancelled by DisposeAsync; its token stops both background loops, the escalation role
    /// lookups and every open stream.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    private readonly Task _newEventsProcessingTask;
    private readonly Task _storeNotificationsTask;
    private readonly IDisposable _escalationTimer;
    /// <summary>
    /// Reentrancy flag for CheckForEscalation: 1 while a check runs, 0 otherwise, switched with
    /// Interlocked so an overlapping timer tick skips the work.
    /// </summary>
    private int _isCheckingForEscalationInProcess;

    /// <summary>
    /// Called only from CreateNewAsync in this class, which loads stored history before
    /// constructing and replays it afterwards.
    /// </summary>
    private HandlingEventsDispatcher(Domain.EventsHandling.Config config, 
        ILocalTimeService timeService,
        IEventsHandlingHistoryWriter historyWriter,
        IRolesRepository rolesRepository,
        IUsersRepository usersRepository,
        ITitlesCache<AnalyticsServerId> titlesCache,
        IHandlingEventsReportersFactory reportersFactory,
        uint maxActiveEventsCount)
    {
        _config = config;
        _timeService = timeService;
        _titlesCache = titlesCache;
        MaxActiveEventsCount = maxActiveEventsCount;
        _historyWriter = historyWriter;
        _reportersFactory = reportersFactory;
        // The logger comes from the reporters factory and has to exist before the trace at the end
        // of the constructor.
        _logger = _reportersFactory.CreateDispatcherLogger();
        _usersRepository = usersRepository;
        // RolesCache subscribes to repository change events here; DisposeAsync unsubscribes it
        // through its Dispose.
        _rolesCache = new RolesCache(rolesRepository, reportersFactory);
        _newAnalyticsEvents = Channel.CreateBounded<TriggeredEventContext<AnalyticsServerId>>(NewEventsChannelOptions);
        _notificationsToStore = Channel.CreateBounded<HandlingEventNotification>(NotificationsToStoreChannelOptions);
        _lifetime = new CancellationTokenSource();
        // Both loops start immediately and share the lifetime token; the role cache and the
        // channels they read are assigned above, before they start.
        _newEventsProcessingTask = TaskHelper.SafeRunTask(ProcessNewEventsQueue, _lifetime.Token);
        _storeNotificationsTask = TaskHelper.SafeRunTask(StoreNotifications, _lifetime.Token);
        _silenceLogic = new SilentPeriodLogic(timeService);
        // The timer is created after _silenceLogic because its callback uses it on every tick,
        // along with _rolesCache and _activeEvents.
        _escalationTimer = _timeService.CreateTimer(TimeSpan.FromSeconds(1), CheckForEscalation);
        _logger.Trace("c-tor");
    }

    /// <summary>
    /// Reads up to maxActiveEventsCount stored events first, then constructs the dispatcher, which
    /// starts its loops and timer, and replays that history into it. A null history result leaves
    /// the dispatcher starting empty.
    /// </summary>
    public static async Task<HandlingEventsDispatcher> CreateNewAsync(Domain.EventsHandling.Config config,
        ILocalTimeService timeService,
        IEventsHandlingHistoryWriter historyWriter,
        IRolesRepository rolesRepository,
        IUsersRepository usersRepository,
        ITitlesCache<AnalyticsServerId> titlesCache,
        uint maxActiveEventsCount,
        IHandlingEventsReportersFactory reportersFactory,
        CancellationToken cancellationToken)
    {
        // The reporter logs repository errors at error level and is disposed when this method
        // returns.
        using var reporter = reportersFactory.CreateRepositoryReporter(LogLevel.Error);
        var initialHistory = await historyWriter.TryGetInitialHistoryAsync(maxActiveEventsCount, reporter, cancellationToken);
        var dispatcher = new HandlingEventsDispatcher(config, timeService, historyWriter, rolesRepository, usersRepository, titlesCache, reportersFactory, maxActiveEventsCount);
        if (initialHistory is not null)
        {
            // Replay runs after the timer has started, so an escalation tick can see events while
            // they are still being added.
            await dispatcher.AppendEventsFromStorageAsFirstLevelAsync(initialHistory, cancellationToken);
        }

        return dispatcher;
    }

    public async ValueTask DisposeAsync()
    {
        // A cancelled lifetime means disposal has already begun, so a later call returns at once.
        if (_lifetime.IsCancellationRequested)
        {
            return; //prevent multiple disposing attempts
        }

        _logger.Trace("Dispose()");
        // Stopping the timer first keeps new escalation checks from starting while the rest shuts
        // down.
        _escalationTimer.Dispose();
        _lifetime.Cancel();
        // After completion further OnNewEvent writes return false without effect; the loop itself
        // exits on the cancelled token.
        _newAnalyticsEvents.Writer.TryComplete();
        // Completing every subscriber channel ends open streams through ChannelClosedException,
        // which their loops treat as a normal end.
        _newEventsChannels.Clear();
        _notificationsChannels.Clear();
        // The role cache and token source are disposed only after both loops finish, because the
        // new-events loop uses the cache until then.
        await Task.WhenAll(_newEventsProcessingTask, _storeNotificationsTask);
        _rolesCache.Dispose();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Replaces only the configuration used for later triggering and history replay; active events
    /// keep the group and trigger stored in their context.
    /// </summary>
    public void ApplyConfig(Domain.EventsHandling.Config config)
    {
        _logger.Trace("ApplyConfig()");
        _config = config;
    }

    /// <summary>
    /// Checks the event against every trigger of every group, skipping triggers still in their
    /// silent period and those that are not analytics triggers. Each match is queued separately, so
    /// one event that matches triggers in two groups yields two handling events.
    /// </summary>
    public void OnNewEvent(AnalyticsEvent<AnalyticsServerId> @event)
    {
        _logger.Trace("NewEvent received {event} ", @event);
        foreach (var configGroup in _config.Groups)
        {
            // Silence is checked before the type filter, on every trigger, using the silence time
            // from the current configuration.
            foreach (var t in configGroup.Triggers.Where(_silenceLogic.IsSilentPeriodExpired).OfType<AnalyticsEventTrigger>().Where(t => IsTriggered(t, @event)))
            {
                _logger.Trace("NewEvent {event} triggered on {trigger}", @event, t);
                var triggeredEvent = new TriggeredEventContext<AnalyticsServerId>(@event, configGroup, t);
                // With drop-oldest the write does not wait; on a full queue the oldest pending
                // trigger is lost.
                _newAnalyticsEvents.Writer.TryWrite(triggeredEvent);
                // Count is read after the write: 100 logs overflow, 50 to 99 log half full, and
                // below 50 nothing is logged.
                var channelCount = _newAnalyticsEvents.Reader.Count;
                if (channelCount == NewEventsChannelCapacity)
                {
                    _logger.NewEventsChannelIsOverflow();
                }
                else if (channelCount >= NewEventsChannelCapacity / 2)
                {
                    _logger.NewEventsChannelIsHalfFull();
                }
            }
        }
    }

    /// <summary>
    /// Finds only events still in the active set, so handled, marked or pushed-out events give
    /// false. The description returned may be the clone made by the latest escalation.
    /// </summary>
    public bool TryGetCachedHistory(HandlingEventId eventId, [NotNullWhen(true)] out EventFullDescription? @event)
    {
        if (_activeEvents.TryGetValue(eventId, out var state))
        {
            @event = state.EventDescription;
            _logger.Trace("Return cached {eventId}", eventId);
            return true;
        }
        
        _logger.Trace("Hasn't found in cache {eventId}", eventId);
        @event = null;
        return false;
    }

    /// <summary>
    /// Keeps only uncaptured, unhandled events visible to the user, takes the newest historyDepth
    /// by timestamp and returns them oldest first. For timestamps 1 to 5 and depth 3: descending
    /// gives 5, 4, 3, reversed gives 3, 4, 5.
    /// </summary>
    public IReadOnlyList<EventFullDescription> GetHistoryFor(UserId userId, int historyDepth)
    {
        var result = _activeEvents.Values.Where(state => state.IsInitial && state.UserIds.Contains(userId))
            .Select(state => state.EventDescription)
            .OrderByDescending(@event => @event.TimeStamp)
            .Take(historyDepth)
            .Reverse()
            .ToList();

        _logger.Trace("GetHistoryFor({userId}, {historyDepth}) return {historyCount} events", userId, historyDepth, result.Count);

        return result;
    }

    /// <summary>
    /// Registers a fresh channel for the user for as long as the enumeration lives; disposing it at
    /// the end unregisters it and drops the user's entry when it was the last. The linked token
    /// ends the stream on caller cancellation or on dispatcher disposal, and both, like a completed
    /// channel, end enumeration without throwing.
    /// </summary>
    public async IAsyncEnumerable<NewEventDescription> StreamNewEventsFor(UserId userId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        _logger.Trace("Start streaming events for {userId}", userId);
        using var channel = _newEventsChannels.AddNewFor(userId);
        using var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken);
        while (!cancellationSource.IsCancellationRequested)
        {
            NewEventDescription eventToSend;
            try
            {
                // Only items written after registration reach this reader, with at most 100
                // buffered and older ones dropped.
                eventToSend = await channel.Reader.ReadAsync(cancellationSource.Token);
            }
            catch (ChannelClosedException)
            {
                _logger.Trace("Events streaming channel closed for {userId}", userId);
                break;
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("Events streaming channel cancelled for {userId}", userId);
                break;
            }

            _logger.Trace("send new event {newEvent} to {userId}", eventToSend, userId);
            yield return eventToSend;
        }
    }

    /// <summary>
    /// Same subscription pattern as StreamNewEventsFor, applied to state-change notifications.
    /// </summary>
    public async IAsyncEnumerable<HandlingEventNotification> StreamNotificationsFor(UserId userId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        _logger.Trace("Start streaming notifications for {userId}", userId);
        using var channel = _notificationsChannels.AddNewFor(userId);
        using var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken);
        while (!cancellationSource.IsCancellationRequested)
        {
            HandlingEventNotification eventToSend;
            try
            {
                eventToSend = await channel.Reader.ReadAsync(cancellationSource.Token);
            }
            catch (ChannelClosedException)
            {
                _logger.Trace("Notification streaming channel closed for {userId}", userId);
                break;
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("Notification streaming channel cancelled for {userId}", userId);
                break;
            }

            _logger.Trace("send notification {notification} to {userId}", eventToSend, userId);
            yield return eventToSend;
        }
    }

    /// <summary>
    /// Pages backwards: initial-state events for the user strictly older than startTime, the newest
    /// count of them, returned oldest first. Passing the oldest timestamp of one page as the next
    /// startTime yields the preceding page. The work is synchronous over memory and the token is
    /// not consulted.
    /// </summary>
    public Task<IReadOnlyList<EventFullDescription>> GetUnhandledEventsAsync(UserId userId, DateTime startTime, int count, CancellationToken cancellationToken)
    {
        var result = _activeEvents.Values
            .Where(state => state.IsInitial && state.UserIds.Contains(userId) && state.EventDescription.TimeStamp < startTime)
            .OrderByDescending(state => state.EventDescription.TimeStamp)
            .Take(count)
            .Reverse()
            .Select(state => state.EventDescription)
            .ToList();
        _logger.Trace("TryGetUnhandledEventsAsync({userId}, {startTime}, {count}) return {historyCount} events", userId, startTime, count, result.Count);
        return Task.FromResult<IReadOnlyList<EventFullDescription>>(result);
    }

    /// <summary>
    /// If event is not updated or captured by other users
    ///     then update it in the DB and broadcast actual state to users.
    /// </summary>
    /// <returns>
    /// Whether the event was major updated and broadcast notification is sent.
    /// </returns>
    /// <param name="eventId">Identity of the event which should be updated</param>
    /// <param name="user">Action operator</param>
    /// <param name="comment">Operator comment</param>
    /// <param name="reporter">Has logic of error routing</param>
    public bool MarkEventAsFalse(HandlingEventId eventId, UserIdentity user, string comment, IEventsHandlingReporter reporter)
    {
        if (!_activeEvents.TryGetValue(eventId, out var state))
        {
            reporter.EventIsHandledOrDoesNotExist();
            return false;
        }
        // The state checks permission and its current state under its own lock; on success it
        // removes the event from the active set through the callback, then stores and broadcasts
        // the notification to the event's users.
        if (!state.TryMarkEventAsFalse(user, comment, _timeService.GetOwnTime(), reporter, id => _activeEvents.TryRemove(id, out _), StoreAndBroadcast))
        {
            return false;
        }
        _logger.Trace("MarkEventAsFalse({eventId}, {userId}, {comment})", eventId, user.Id, comment );
        return true;
    }

    public bool MarkEventAsDouble(HandlingEventId eventId, UserIdentity user, string comment, IEventsHandlingReporter reporter)
    {
        if (!_activeEvents.TryGetValue(eventId, out var state))
        {
            reporter.EventIsHandledOrDoesNotExist();
            return false;
        }

        // Same flow as MarkEventAsFalse, with a different notification.
        if (!state.TryMarkEventAsDouble(user, comment, _timeService.GetOwnTime(), reporter, id => _activeEvents.TryRemove(id, out _), StoreAndBroadcast))
        {
            return false;
        }
        _logger.Trace("MarkEventAsDouble({eventId}, {userId}, {comment})", eventId, user.Id, comment );
        return true;
    }

    /// <summary>
    /// If event is not updated or captured by other users
    ///     then capture it in the DB and broadcast actual state to users.
    /// </summary>
    /// <returns>
    /// Whether the event was major updated and broadcast notification is sent.
    /// </returns>
    /// <param name="eventId">Identity of the event which should be updated</param>
    /// <param name="user">Action operator</param>
    /// <param name="reporter">Has logic of error routing</param>
    public bool CaptureEvent(HandlingEventId eventId, UserIdentity user, IEventsHandlingReporter reporter)
    {
        if (!_activeEvents.TryGetValue(eventId, out var state))
        {
            reporter.EventIsHandledOrDoesNotExist();
            return false;
        }

        // Capture keeps the event active, so no remove callback is passed; capturing an event the
        // same user already holds succeeds without a new notification.
        if (!state.TryCapture(user, _timeService.GetOwnTime(), reporter, StoreAndBroadcast))
        {
            return false;
        }
        _logger.Trace("CaptureEvent({eventId}, {userId})", eventId, user.Id );
        return true;
    }

    /// <summary>
    /// If event is not updated or captured by other users
    ///     then release it in the DB and broadcast actual state to users.
    /// </summary>
    /// <returns>
    /// Whether the event was major updated and broadcast notification is sent.
    /// </returns>
    /// <param name="eventId">Identity of the event which should be updated</param>
    /// <param name="user">Action operator</param>
    /// <param name="comment">Operator comment</param>
    /// <param name="reporter">Has logic of error routing</param>
    public bool ReleaseEvent(HandlingEventId eventId, UserIdentity user, string comment, IEventsHandlingReporter reporter)
    {
        if (!_activeEvents.TryGetValue(eventId, out var state))
        {
            reporter.EventIsHandledOrDoesNotExist();
            return false;
        }

        // The state refuses release of an event in the initial or handled state; a capture held by
        // a different user does not block it, as IsOperatorTheSame explains.
        if (!state.TryRelease(user, comment, _timeService.GetOwnTime(), reporter, StoreAndBroadcast))
        {
            return false;
        }
        _logger.Trace("ReleaseEvent({eventId}, {userId}, {comment})", eventId, user.Id, comment );
        return true;
    }

    /// <summary>
    /// If event is not updated or captured by other users
    ///     then append handling comment to event in the DB and broadcast actual state to users.
    /// </summary>
    /// <returns>
    /// Whether the event was major updated and broadcast notification is sent.
    /// </returns>
    /// <param name="eventId">Identity of the event which should be updated</param>
    /// <param name="user">Action operator</param>
    /// <param name="comment">Operator comment</param>
    /// <param name="reporter">Has logic of error routing</param>
    public bool AddEventHandlingComment(HandlingEventId eventId, UserIdentity user, string comment, IEventsHandlingReporter reporter)
    {
        if (!_activeEvents.TryGetValue(eventId, out var state))
        {
            reporter.EventIsHandledOrDoesNotExist();
            return false;
        }

        // Adding a comment stage requires a capture in the same way as release, but leaves state
        // and operator unchanged.
        if (!state.TryAddHandlingStage(user, comment, _timeService.GetOwnTime(), reporter, StoreAndBroadcast))
        {
            return false;
        }

        _logger.Trace("AddEventHandlingComment({eventId}, {userId}, {comment})", eventId, user.Id, comment );
        return true;
    }

    /// <summary>
    /// If event is not updated or captured by other users
    ///     then set event to "Handled" state in the DB and broadcast actual state to users.
    /// </summary>
    /// <returns>
    /// Whether the event was major updated and broadcast notification is sent.
    /// </returns>
    /// <param name="eventId">Identity of the event which should be updated</param>
    /// <param name="user">Action operator</param>
    /// <param name="comment">Operator comment</param>
    /// <param name="reporter">Has logic of error routing</param>
    public bool SetEventHandled(HandlingEventId eventId, UserIdentity user, string comment, IEventsHandlingReporter reporter)
    {
        if (!_activeEvents.TryGetValue(eventId, out var state))
        {
            reporter.EventIsHandledOrDoesNotExist();
            return false;
        }

        // Handling removes the event from the active set and starts the trigger's silent period at
        // the action time, so OnNewEvent ignores that trigger until the period ends.
        if (!state.TrySetEventHandled(user, comment, _timeService.GetOwnTime(), reporter, id => _activeEvents.TryRemove(id, out _), _silenceLogic.EnableSilenceFor, StoreAndBroadcast))
        {
            return false;
        }
        _logger.Trace("SetEventHandled({eventId}, {userId}, {comment})", eventId, user.Id, comment );
        return true;
    }

    /// <summary>
    /// Rebuilds active states from stored records. Each record is matched to the first config group
    /// holding its trigger id and skipped when that trigger is no longer configured. The state
    /// starts at the lowest-priority existing role, and stored actions are replayed in order with
    /// their own timestamps and no-op callbacks, so nothing is stored, broadcast or removed again.
    /// Only the silence callback is real, so handled records still silence their trigger.
    /// </summary>
    private async Task AppendEventsFromStorageAsFirstLevelAsync(IReadOnlyList<HandlingEventHistoryBase> initialHistory, CancellationToken cancellationToken)
    {
        _logger.Trace("Start loading history of {eventsCount} events", initialHistory.Count);
        // Operator lookups are cached only for the duration of this replay.
        using var usersCache = new UsersCache(_usersRepository, _reportersFactory);
        
        foreach (var record in initialHistory)
        {
            // Finds the group by trigger id, the only link between a stored record and the current
            // configuration.
            var configGroup = _config.Groups.FirstOrDefault(g => g.Triggers.Any(t => t.Id == record.Trigger.Id));
            if (configGroup is null)
            {
                continue;
            }
            var trigger = configGroup.Triggers.FirstOrDefault(t => t.Id == record.Trigger.Id);
            if (trigger is null)
            {
                continue;
            }

            // Users of the starting role are resolved once per record; with no existing role the
            // list is empty and the priority is 0.
            var currentLevelRole = await TryGetLowestPriorityRoleAsync(configGroup.Roles, _rolesCache, cancellationToken);
            var users = currentLevelRole is not null ? await _rolesCache.GetUsersIds(currentLevelRole.RoleId, cancellationToken) : Array.Empty<UserId>();
            
            // Records of other history types are skipped and never enter the active set.
            if (record is HandlingEventHistory<AnalyticsServerId> history)
            {
                var analyticsEvent = new AnalyticsEvent<AnalyticsServerId>(history.EventId, history.EventKind, history.EventArgs, history.ChannelId, history.TimeStamp);
                var triggeredEvent = new TriggeredEventContext<AnalyticsServerId>(analyticsEvent, configGroup, trigger);
                var escalateTime = currentLevelRole?.EscalateTimes[triggeredEvent.Trigger.Severity];
                // The stored id and timestamp are reused, so expiry counting starts from when the
                // event was first stored.
                var eventDescription = CreateEventDescription(record.Id, record.TimeStamp, triggeredEvent.AnalyticsEvent, triggeredEvent.Trigger, escalateTime, _titlesCache);
                var state = new TriggeredEventState<AnalyticsServerId>(triggeredEvent, eventDescription, currentLevelRole?.Priority ?? 0, users);
                _logger.Trace("Load history for {eventId}", analyticsEvent.Id);

                foreach (var action in record.Actions)
                {
                    // A reporter per action logs, at error level, anything the replayed transition
                    // refuses; a refused action leaves the state unchanged and replay continues.
                    using var reporter = _reportersFactory.CreateEventsHandlingReporter(record.Id, logLevel: LogLevel.Error);

                    switch (action)
                    {
                        case EventMarkedAsFalseAction markedAsFalseAction:
                        {
                            // Operators unknown to the repository become identities with an empty
                            // name that still carry the id checked against the event's users.
                            var @operator = await usersCache.TryGetUser(markedAsFalseAction.Operator, cancellationToken);
                            state.TryMarkEventAsFalse(@operator, markedAsFalseAction.OperatorComment, action.TimeStamp, reporter, _ => { }, (_, _) => { });
                            break;
                        }
                        case EventMarkedAsDoubleAction markedAsDoubleAction:
                        {
                            var @operator = await usersCache.TryGetUser(markedAsDoubleAction.Operator, cancellationToken);
                            state.TryMarkEventAsDouble(@operator, markedAsDoubleAction.OperatorComment, action.TimeStamp, reporter, _ => { }, (_, _) => { });
                            break;
                        }
                        case EventCapturedAction capturedAction:
                        {
                            var @operator = await usersCache.TryGetUser(capturedAction.Operator, cancellationToken);
                            state.TryCapture(@operator, action.TimeStamp, reporter, (_, _) => { });
                            break;
                        }
                        case EventReleasedAction releasedAction:
                        {
                            var @operator = await usersCache.TryGetUser(releasedAction.Operator, cancellationToken);
                            state.TryRelease(@operator, releasedAction.OperatorComment, action.TimeStamp, reporter, (_, _) => { });
                            break;
                        }
                        case EventProcessingAction processingAction:
                        {
                            var @operator = await usersCache.TryGetUser(processingAction.Operator, cancellationToken);
                            state.TryAddHandlingStage(@operator, processingAction.OperatorComment, action.TimeStamp, reporter, (_, _) => { });
                            break;
                        }
                        case EventHandledAction handledAction:
                        {
                            var @operator = await usersCache.TryGetUser(handledAction.Operator, cancellationToken);
                            state.TrySetEventHandled(@operator, handledAction.OperatorComment, action.TimeStamp, reporter, _ => { }, _silenceLogic.EnableSilenceFor, (_, _) => { });
                            break;
                        }
                        case EventReleasedBecauseOfExpiredAction:
                        {
                            state.TryReleaseBecauseOfExpired(action.TimeStamp, (_, _) => { });
                            break;
                        }
                        case EventEscalatedAction:
                        {
                            // An escalation record is replayed by recomputing the next role from
                            // the current configuration and repository, not from stored data:
                            // roles with a priority number above the current one, lowest first.
                            var roles = state.TriggeredEvent.ConfigGroup.Roles.Where(r => r.Priority > state.CurrentPriority).ToList();
                            var nextLevel = await TryGetLowestPriorityRoleAsync(roles, _rolesCache, cancellationToken);
                            var nextLevelUsers = nextLevel is not null ? await _rolesCache.GetUsersIds(nextLevel.RoleId, cancellationToken) : Array.Empty<UserId>();
                            // The stored action timestamp becomes the new level start; a next
                            // level without users makes the call fail and the state stays at its
                            // current level.
                            var _ = state.TryEscalate(nextLevel?.EscalateTimes[state.TriggeredEvent.Trigger.Severity], nextLevel?.Priority ?? 0, nextLevelUsers, action.TimeStamp, (_, _) => { });
                            break;
                        }
                    }
                }
                // Added whatever state replay ended in; handled or captured entries stay out of
                // GetHistoryFor and GetUnhandledEventsAsync, which filter on the initial state.
                // For a repeated id the first entry is kept.
                _activeEvents.TryAdd(record.Id, state);
            }
        }
        _logger.Trace("End loading history");
    }

    /// <summary>
    /// Queues the notification for persistence and, without waiting for that, pushes it to the
    /// listed users' notification streams. It is the callback handed to every state transition that
    /// should be recorded.
    /// </summary>
    private void StoreAndBroadcast(HandlingEventNotification notification, IReadOnlyList<UserId> userIds)
    {
        _notificationsToStore.Writer.TryWrite(notification);
        // With capacity 1000, a count of 1000 logs overflow and 500 to 999 log half full.
        var channelCount = _notificationsToStore.Reader.Count;
        if (channelCount == NotificationsToStoreChannelCapacity)
        {
            _logger.NotificationsStoreChannelIsOverflow();
        }
        else if (channelCount >= NotificationsToStoreChannelCapacity / 2)
        {
            _logger.NotificationsStoreChannelIsHalfFull();
        }
        Broadcast(notification, userIds);
    }

    /// <summary>
    /// Delivery only, used directly for push-out notices, which are not stored. Users without an
    /// open stream are skipped.
    /// </summary>
    private void Broadcast(HandlingEventNotification notification, IReadOnlyList<UserId> userIds)
    {
        _notificationsChannels.Write(userIds, notification);
    }

    /// <summary>
    /// Matches when the event's channel is among the trigger's analytics channels and the event
    /// kind equals the trigger's kind; channel entries of other types are left out by the type
    /// filter.
    /// </summary>
    private static bool IsTriggered(AnalyticsEventTrigger trigger, AnalyticsEvent<AnalyticsServerId> @event)
    {
        return trigger.Channels.OfType<ChannelId<AnalyticsServerId>>().Contains(@event.ChannelId) && trigger.EventKind == @event.EventKind;
    }

    /// <summary>
    /// Single consumer of the new-events queue. Per item it resolves the starting role, tries to
    /// persist the event, registers its state and pushes the description to that role's subscribed
    /// users. Items are handled one at a time, so a slow store or role lookup delays the next event
    /// while OnNewEvent keeps queuing with drop-oldest.
    /// </summary>
    private async Task ProcessNewEventsQueue(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TriggeredEventContext<AnalyticsServerId> triggeredEvent;
            try
            {
                triggeredEvent = await _newAnalyticsEvents.Reader.ReadAsync(cancellationToken);
            }
            catch (ChannelClosedException)
            {
                _logger.Trace("ProcessNewEventsQueue: channel closed");
                break;
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("ProcessNewEventsQueue: channel cancelled");
                break;
            }
            var analyticsTitle = _titlesCache.GetChannelTitle(triggeredEvent.AnalyticsEvent.ChannelId);

            // No existing role means no escalate time and no users: the event becomes active but
            // reaches nobody, and it never expires.
            var currentLevelRole = await TryGetLowestPriorityRoleAsync(triggeredEvent.ConfigGroup.Roles, _rolesCache, cancellationToken);
            var escalateTime = currentLevelRole?.EscalateTimes[triggeredEvent.Trigger.Severity];
            var time = _timeService.GetOwnTime();


            using var timeout = new CancellationTokenSource(HistoryWriterTimeout);
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            using var reporter = _reportersFactory.CreateRepositoryReporter(LogLevel.Error);
            // The write is bounded by HistoryWriterTimeout as well as the lifetime token; the
            // description it returns supplies the id used from here on.
            var @event = await _historyWriter.TryAddEvent(time, triggeredEvent.AnalyticsEvent, triggeredEvent.Trigger, escalateTime, analyticsTitle, reporter, combined.Token);
            if (@event is null)
            {
                // When storage returns nothing, the event is still tracked in memory under a fresh
                // random id so operators can handle it.
                @event = CreateEventDescription(new HandlingEventId(Guid.NewGuid()), time, triggeredEvent.AnalyticsEvent, triggeredEvent.Trigger, escalateTime, _titlesCache);
            }
            // Resolved after storing; the role search above has just cached this role's users, so
            // this normally hits the cache.
            var users = currentLevelRole is not null ? await _rolesCache.GetUsersIds(currentLevelRole.RoleId, cancellationToken) : Array.Empty<UserId>();

            // The indexer overwrites any state already held under the same id.
            _activeEvents[@event.Id] = new TriggeredEventState<AnalyticsServerId>(triggeredEvent, @event, currentLevelRole?.Priority ?? 0, users);
            _logger.Trace("ProcessNewEventsQueue: Send event {eventId} for {usersCount} users", @event.Id, users.Count);
            // Only users with an open event stream receive it here; the others see it through
            // GetHistoryFor or paging.
            _newEventsChannels.Write(users, @event);
        }
    }

    /// <summary>
    /// Builds a description in memory, for when storage returns nothing and for history replay; the
    /// source title is read from the titles cache at call time.
    /// </summary>
    private static EventFullDescription CreateEventDescription(HandlingEventId id, DateTime now, AnalyticsEvent<AnalyticsServerId> @event, Trigger trigger, TimeSpan? escalateTime, ITitlesCache<AnalyticsServerId> titlesCache)
    {
        var serverId = @event.ChannelId.ServerId;
        var analyticsTitle = titlesCache.GetChannelTitle(@event.ChannelId);
        var analyticsEvent = new EventFullDescription(
            id,
            now,
            new SourceDescription(serverId, @event.ChannelId.Index, analyticsTitle),
            @event.Id,
            @event.EventKind,
            @event.EventArgs,
            new TriggerIdentity(trigger.Id, trigger.Name),
            trigger.Severity,
            escalateTime,
            trigger.ToDoList?.Id);
        return analyticsEvent;
    }

    /// <summary>
    /// Waits until at least one notification is queued, then drains everything available under one
    /// reporter, writing each notification with its own HistoryWriterTimeout. The outer loop ends
    /// when waiting is cancelled.
    /// </summary>
    private async Task StoreNotifications(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var result = await _notificationsToStore.Reader.WaitToReadAsync(cancellationToken);
            }
            catch (ChannelClosedException)
            {
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }

            using var reporter = _reportersFactory.CreateRepositoryReporter(LogLevel.Error);
            while (_notificationsToStore.Reader.TryRead(out var notification))
            {
                using var timeout = new CancellationTokenSource(HistoryWriterTimeout);
                // The result is not inspected; the loop moves on to the next notification either
                // way.
                await _historyWriter.TryAddNotification(notification, reporter, timeout.Token);
            }
        }
    }
    
    /// <summary>
    /// Timer callback, once per second. Silence cleanup runs on every tick; the rest is skipped
    /// while a previous tick is still awaiting role lookups. For each active event whose level
    /// start plus escalate time has passed, a capture is released and the event moves to the next
    /// higher-priority existing role with users; when that is impossible the expiry count restarts
    /// from now. Finally the oldest events beyond MaxActiveEventsCount are pushed out.
    /// </summary>
    private async void CheckForEscalation(DateTime now)
    {
        _silenceLogic.ClearExpired(now);

        // Sets the flag from 0 to 1 atomically; a nonzero original value means another check is in
        // progress.
        if (Interlocked.CompareExchange(ref _isCheckingForEscalationInProcess, 1, 0) != 0)
        {
            return;
        }
        // One eight-second budget, linked to the lifetime, covers all role lookups of this tick.
        using var timeout = new CancellationTokenSource(RepositoryTimeout);
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, timeout.Token);

        // Enumerating a ConcurrentDictionary does not block writers, so events added or removed
        // meanwhile may or may not be seen on this tick.
        foreach (var (eventId, state) in _activeEvents)
        {
            if (!state.IsExpired(now))
            {
                continue;
            }
            
            _logger.Trace("Event {eventId} is expired", eventId);
            // False only for a handled state. An uncaptured event returns true with no notice, and
            // a captured one is released with its users notified; in both cases escalation is
            // attempted next.
            if (!state.TryReleaseBecauseOfExpired(now, (notification, users) =>
                {
                    _logger.Trace("ReleasedBecauseOfExpired({eventId})", eventId);
                    StoreAndBroadcast(notification, users);
                }))
            {
                _logger.Trace("Start new expiration counting for {eventId})", eventId);
                // Restarting the count means the event is checked again one escalate period later
                // instead of on every tick.
                state.StartExpirationCountingFrom(now);
                continue;
            }
            // Next level: among configured roles with a priority number above the current one, the
            // smallest that still exists. With roles at 0, 1 and 2 and the event at 0, role 1 is
            // chosen; at 2 none remains and the count restarts.
            var roles = state.TriggeredEvent.ConfigGroup.Roles.Where(r => r.Priority > state.CurrentPriority).ToList();
            var nextLevel = await TryGetLowestPriorityRoleAsync(roles, _rolesCache, combined.Token);
            if (nextLevel is null)
            {
                _logger.Trace("Start new expiration counting for {eventId})", eventId);
                state.StartExpirationCountingFrom(now);
                continue;
            }

            var escalateTime = nextLevel.EscalateTimes[state.TriggeredEvent.Trigger.Severity];
            var nextLevelUsers = await _rolesCache.GetUsersIds(nextLevel.RoleId, combined.Token);
            
            // Fails when the next role has no users or the event was handled meanwhile.
            if (!state.TryEscalate(escalateTime, nextLevel.Priority, nextLevelUsers, now, StoreAndBroadcast))
            {
                _logger.Trace("Event {eventId} can't be escalated", eventId);
                state.StartExpirationCountingFrom(now);
                continue;
            }
            
            _logger.Trace("Event {eventId} has been escalated to role {roleId}", eventId, nextLevel.RoleId);
            // New-level users get the event itself on their event stream, because the escalation
            // notice went only to the earlier users.
            _newEventsChannels.Write(nextLevelUsers, state.EventDescription);
        }

        // Pushes out the oldest events by timestamp until the limit holds. With a limit of 2 and
        // events at 10, 20 and 30, the one at 10 is removed and its users get a pushed-out notice,
        // which is broadcast but not stored. If TryRemove loses a race, the loop simply evaluates
        // the count again.
        while (_activeEvents.Count > MaxActiveEventsCount)
        {
            var nextPushedOut = _activeEvents.MinBy(pair => pair.Value.EventDescription.TimeStamp);

            if (_activeEvents.TryRemove(nextPushedOut.Key, out var pushedOut))
            {
                _logger.Trace("Event {eventId} has been pushed out", nextPushedOut.Key);
                var notification = HandlingEventsNotificationsFactory.PushedOut(pushedOut.EventDescription, now);
                Broadcast(notification, pushedOut.UserIds);
            }
        }

        // Cleared at the end so the next tick can do the work.
        _isCheckingForEscalationInProcess = 0;
    }

    /// <summary>
    /// Keeps roles whose user list can be fetched, warming the role cache on the way, then returns
    /// the one with the smallest priority number, the first in list order on a tie. An empty list,
    /// no fetchable role, or cancellation noticed between checks gives null. For priorities 3, 1, 2
    /// where the role at 1 cannot be fetched, the role at 2 is returned.
    /// </summary>
    private static async Task<RoleEntry?> TryGetLowestPriorityRoleAsync(IReadOnlyList<RoleEntry> roles, RolesCache rolesCache, CancellationToken cancellationToken)
    {
        var checkedRoles = new List<RoleEntry>(roles.Count);
        foreach (var role in roles)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            if (await rolesCache.CheckIsRoleExistAndCache(role.RoleId, cancellationToken))
            {
                checkedRoles.Add(role);
            }
        }

        if (checkedRoles.Count == 0)
        {
            return null;
        }

        var minPriority = checkedRoles.Min(r => r.Priority);
        return checkedRoles.Find(r => r.Priority == minPriority);
    }

    /// <summary>
    /// Fan-out registry from user id to that user's open subscriber channels; a user may hold
    /// several at once and each written item goes to all of them. An entry disappears when its last
    /// channel is disposed.
    /// </summary>
    private sealed class ChannelsCollection<T>
    {
        /// <summary>
        /// The channel is created before registering, so the same instance either starts a new
        /// UserChannels or is appended to the existing one; in both cases its dispose hook points
        /// back at removal.
        /// </summary>
        public ChannelWrapper AddNewFor(UserId userId)
        {
            var channel = new ChannelWrapper();
            _channels.AddOrUpdate(userId, 
                id => new UserChannels(id, channel, Remove),
                (_, c) => c.Add(channel));
            return channel;
        }

        /// <summary>
        /// Called by UserChannels once its list is empty.
        /// </summary>
        private void Remove(UserId userId)
        {
            _channels.TryRemove(userId, out _);
        }
        
        /// <summary>
        /// Completes every registered channel so its reader ends, then drops all entries; channels
        /// disposed afterwards find no entry, and their removal has no effect.
        /// </summary>
        public void Clear()
        {
            foreach (var channels in _channels.Values)
            {
                channels.TryComplete();
            }
            _channels.Clear();
        }

        /// <summary>
        /// Users with no open channel are skipped; nothing is kept for them.
        /// </summary>
        public void Write(IReadOnlyList<UserId> userIds, T data)
        {
            foreach (var userId in userIds)
            {
                if (_channels.TryGetValue(userId, out var channels))
                {
                    channels.Write(data);
                }
            }
        }

        private readonly ConcurrentDictionary<UserId, UserChannels> _channels = new();

        /// <summary>
        /// One user's channels behind a reader-writer lock: writing and completion take the read
        /// lock and may run together, while adding or removing takes the write lock, so the list
        /// never changes during enumeration.
        /// </summary>
        public sealed class UserChannels
        {
            private readonly UserId _userId;
            private readonly Action<UserId> _onEmpty;
            
            private IDisposable CreateReadLock()
            {
                return new DisposableToken<ReaderWriterLockSlim>(_syncRoot, @lock => @lock.EnterReadLock(), @lock => @lock.ExitReadLock());
            }

            private IDisposable CreateWriteLock()
            {
                return new DisposableToken<ReaderWriterLockSlim>(_syncRoot, @lock => @lock.EnterWriteLock(), @lock => @lock.ExitWriteLock());
            }

            private readonly List<ChannelWrapper> _channels = new(1);
            private readonly ReaderWriterLockSlim _syncRoot = new();

            public UserChannels(UserId userId, ChannelWrapper channel, Action<UserId> onEmpty)
            {
                _userId = userId;
                _onEmpty = onEmpty;
                _channels.Add(channel);
                // The channel's dispose hook removes it from this list.
                channel.OnDispose = Remove;
            }

            public UserChannels Add(ChannelWrapper channel)
            {
                using var _ = CreateWriteLock();
                _channels.Add(channel);
                channel.OnDispose = Remove;
                return this;
            }

            /// <summary>
            /// Clearing the hook first makes a second Dispose of the same channel do nothing here.
            /// Reaching zero channels removes the user's entry from the collection while the write
            /// lock is still held.
            /// </summary>
            private void Remove(ChannelWrapper channel)
            {
                channel.OnDispose = null;
                using var _ = CreateWriteLock();
                _channels.Remove(channel);
                if (_channels.Count == 0)
                {
                    _onEmpty(_userId);
                }
            }

            /// <summary>
            /// TryWrite on a full channel drops that channel's oldest item; on a completed channel
            /// it returns false and the item is lost for that reader.
            /// </summary>
            public void Write(T data)
            {
                using var _ = CreateReadLock();
                foreach (var channel in _channels)
                {
                    channel.Writer.TryWrite(data);
                }
            }

            public void TryComplete()
            {
                using var _ = CreateReadLock();
                foreach (var channel in _channels)
                {
                    channel.Writer.TryComplete();
                }
            }
        }
        
        /// <summary>
        /// A bounded channel plus a dispose hook: disposal completes the writer, so the reader ends
        /// after its buffered items, then runs the hook.
        /// </summary>
        public sealed class ChannelWrapper : IDisposable
        {
            private readonly Channel<T> _channel;

            public ChannelWrapper()
            {
                _channel = Channel.CreateBounded<T>(UserChannelOptions);
            }

            public ChannelReader<T> Reader => _channel.Reader;
            public ChannelWriter<T> Writer => _channel.Writer;

            public Action<ChannelWrapper>? OnDispose { get; set; }
            
            public void Dispose()
            {
                Writer.TryComplete();
                OnDispose?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Pairs an analytics event with the group and trigger it matched; each state keeps it so
    /// escalation can read the group's roles and the trigger's severity and silence settings.
    /// </summary>
    private sealed record TriggeredEventContext<TServerId>(AnalyticsEvent<TServerId> AnalyticsEvent, ConfigGroup ConfigGroup, Trigger Trigger) where TServerId : IServerId;

    /// <summary>
    /// Caches user ids per role for 60 seconds. A role-relations change drops that role's entry and
    /// a repository cache update clears all. The lock covers only cache access, never the
    /// repository await, so two concurrent misses for one role both query and the later Set wins.
    /// After disposal lookups still reach the repository but nothing is cached.
    /// </summary>
    private sealed class RolesCache : IDisposable
    {
        private readonly IRolesRepository _rolesRepository;
        private readonly IHandlingEventsReportersFactory _reportersFactory;

        private readonly MemoryCache _cache;
        private bool _disposed;
        private readonly object _syncRoot = new();

        public RolesCache(IRolesRepository rolesRepository, IHandlingEventsReportersFactory reportersFactory)
        {
            _rolesRepository = rolesRepository;
            _reportersFactory = reportersFactory;
            _cache = new MemoryCache(new MemoryCacheOptions());
            _rolesRepository.RoleRelationsChanged += RolesRepositoryOnRoleRelationsChanged;
            _rolesRepository.CacheUpdated += RolesRepositoryOnCacheUpdated;
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _cache.Clear();
                _cache.Dispose();
                _rolesRepository.RoleRelationsChanged -= RolesRepositoryOnRoleRelationsChanged;
                _rolesRepository.CacheUpdated -= RolesRepositoryOnCacheUpdated;
            }
        }

        /// <summary>
        /// A lookup the reporter marks as failed yields an empty list and is not cached, so the
        /// next call asks the repository again.
        /// </summary>
        public async ValueTask<IReadOnlyList<UserId>> GetUsersIds(RoleId roleId, CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                if (!_disposed && _cache.TryGetValue(roleId, out IReadOnlyList<UserId>? users) && users is not null)
                {
                    return users;
                }
            }

            using var reporter = _reportersFactory.CreateSearchAllUsersForRoleReporter(roleId, LogLevel.Error);
            IReadOnlyList<UserIdentity> allUsers = await RoleHelper.GetAllUsersForRoleAsync(_rolesRepository, roleId, reporter, cancellationToken);
            if (!reporter.IsSuccess)
            {
                return Array.Empty<UserId>();
            }
            var userIds = allUsers.Select(u => u.Id).ToList();
            lock (_syncRoot)
            {
                if (!_disposed)
                {
                    _cache.Set(roleId, userIds, TimeSpan.FromSeconds(60));
                }
            }
            return userIds;
        }

        /// <summary>
        /// Same lookup, reporting only whether it succeeded; a role that resolves to zero users
        /// still counts as existing. Caching here lets the following GetUsersIds for the chosen
        /// role be answered from memory.
        /// </summary>
        public async ValueTask<bool> CheckIsRoleExistAndCache(RoleId roleId, CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                if (!_disposed && _cache.TryGetValue(roleId, out IReadOnlyList<UserId>? users) && users is not null)
                {
                    return true;
                }
            }

            using var reporter = _reportersFactory.CreateSearchAllUsersForRoleReporter(roleId, LogLevel.Error);
            IReadOnlyList<UserIdentity> allUsers = await RoleHelper.GetAllUsersForRoleAsync(_rolesRepository, roleId, reporter, cancellationToken);
            if (!reporter.IsSuccess)
            {
                return false;
            }
            var userIds = allUsers.Select(u => u.Id).ToList();
            lock (_syncRoot)
            {
                if (!_disposed)
                {
                    _cache.Set(roleId, userIds, TimeSpan.FromSeconds(60));
                }
            }
            return true;
        }

        /// <summary>
        /// Drops only the role named in the change.
        /// </summary>
        private void RolesRepositoryOnRoleRelationsChanged(RoleGraphEntry role)
        {
            lock (_syncRoot)
            {
                if (!_disposed)
                {
                    _cache.Remove(role.Description.Identity.Id);
                }
            }
        }

        /// <summary>
        /// Clears every cached role after a repository-wide refresh.
        /// </summary>
        private void RolesRepositoryOnCacheUpdated()
        {
            lock (_syncRoot)
            {
                if (!_disposed)
                {
                    _cache.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Memoises user identities for 60 seconds, here scoped to one history replay.
    /// </summary>
    private sealed class UsersCache : IDisposable
    {
        private readonly IUsersRepository _usersRepository;
        private readonly IHandlingEventsReportersFactory _reportersFactory;
        private readonly MemoryCache _cache;
        private bool _disposed;
        private readonly object _syncRoot = new();

        public UsersCache(IUsersRepository usersRepository, IHandlingEventsReportersFactory reportersFactory)
        {
            _usersRepository = usersRepository;
            _reportersFactory = reportersFactory;
            _cache = new MemoryCache(new MemoryCacheOptions());
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _cache.Clear();
                _cache.Dispose();
            }
        }

        public async ValueTask<UserIdentity> TryGetUser(UserId userId, CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                if (!_disposed && _cache.TryGetValue(userId, out UserIdentity? user) && user is not null)
                {
                    return user;
                }
            }

            using var timeout = new CancellationTokenSource(RepositoryTimeout);
            // The repository call is bounded by RepositoryTimeout in addition to the caller's
            // token.
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            using var reporter = _reportersFactory.CreateUserOperationReporter(userId, logLevel: LogLevel.Error);
            // A null result is replaced by an identity with the same id and an empty name, and
            // that placeholder is cached too.
            var userIdentity = (await _usersRepository.TryGetUserByIdAsync(userId, reporter, combined.Token))?.UserIdentity ?? new UserIdentity(userId, UserName.Empty);
            lock (_syncRoot)
            {
                if (!_disposed)
                {
                    _cache.Set(userId, userIdentity, TimeSpan.FromSeconds(60));
                }
            }

            return userIdentity;
        }
    }

    /// <summary>
    /// Per-trigger silence windows stored as start and end. A trigger is silent until start plus
    /// its SilenceTime has passed: for 30 seconds set at t=100s, matching events are ignored until
    /// the clock passes 130s.
    /// </summary>
    private sealed class SilentPeriodLogic
    {
        private readonly ILocalTimeService _timeService;
        private readonly ConcurrentDictionary<TriggerId, (DateTime, DateTime)> _silentTriggers = new();

        public SilentPeriodLogic(ILocalTimeService timeService)
        {
            _timeService = timeService;
        }

        /// <summary>
        /// Uses the SilenceTime of the trigger passed in rather than the stored end, so the
        /// configured value at check time decides; the stored end only drives ClearExpired.
        /// </summary>
        public bool IsSilentPeriodExpired(Trigger trigger)
        {
            return !_silentTriggers.TryGetValue(trigger.Id, out var lastSilent) ||
                   lastSilent.Item1 + trigger.SilenceTime < _timeService.GetOwnTime();
        }

        /// <summary>
        /// TryAdd keeps an existing window, so handling another event of the same trigger while it
        /// is silent does not extend the window.
        /// </summary>
        public void EnableSilenceFor(Trigger trigger, DateTime now)
        {
            _silentTriggers.TryAdd(trigger.Id, (now, now + trigger.SilenceTime));
        }

        /// <summary>
        /// Removes windows whose end has passed; called on each escalation timer tick.
        /// </summary>
        public void ClearExpired(DateTime now)
        {
            foreach (var (triggerId, (_, until)) in _silentTriggers)
            {
                if (until < now)
                {
                    _silentTriggers.TryRemove(triggerId, out _);
                }
            }
        }
    }

    /// <summary>
    /// Mutable handling state of one active event: Initial, Captured by an operator, or Handled,
    /// plus the current escalation level, its start time and the users allowed to act. Operator
    /// transitions first check that the acting user is in UserIds, then validate and change state
    /// under a per-instance lock, append the notification to the description and pass it to the
    /// supplied callback while still locked.
    /// </summary>
    private sealed class TriggeredEventState<TServerId> where TServerId : IServerId
    {
        private State _state;
        private UserIdentity? _operator;
        public EventFullDescription EventDescription { get; private set; }
        /// <summary>
        /// Start of the current escalation level: the event timestamp at first, then reset by
        /// escalation or a restarted count.
        /// </summary>
        public DateTime CurrentLevelTime { get; private set; }
        public uint CurrentPriority { get; private set; }
        public IReadOnlyList<UserId> UserIds { get; private set; }

        /// <summary>
        /// No escalate time means never expired. For a level start at t=100s and an escalate time
        /// of 30 seconds, the event is expired for any now of 130s or later.
        /// </summary>
        public bool IsExpired(DateTime now)
        {
            return EventDescription.EscalateTime.HasValue 
                   && now >= (CurrentLevelTime + EventDescription.EscalateTime);
        }
        
        public bool IsInitial => _state == State.Initial;
        public TriggeredEventContext<TServerId> TriggeredEvent { get; }

        private readonly object _syncRoot = new();

        public TriggeredEventState(TriggeredEventContext<TServerId> triggeredEvent, EventFullDescription eventDescription, uint currentPriority, IReadOnlyList<UserId> userIds)
        {
            TriggeredEvent = triggeredEvent;
            EventDescription = eventDescription;
            CurrentPriority = currentPriority;
            UserIds = userIds;
            CurrentLevelTime = EventDescription.TimeStamp;
        }

        public void StartExpirationCountingFrom(DateTime now)
        {
            CurrentLevelTime = now;
        }

        public bool TryMarkEventAsFalse(UserIdentity user,
            string comment, 
            DateTime time,
            IEventsHandlingReporter reporter,
            Action<HandlingEventId> remove,
            Action<HandlingEventNotification, IReadOnlyList<UserId>> storeAndBroadcast)
        {
            // Users outside the current level's set are refused before any state check.
            if (!UserIds.Contains(user.Id))
            {
                reporter.UserNotAllowedToHandleEvent(user);
                return false;
            }

            lock (_syncRoot)
            {
                // Allowed from the initial state, or when the same user holds the capture.
                var canUpdate = IsInitialOrCapturedByHimself(_state, _operator, user, reporter);
                if (!canUpdate)
                {
                    return false;
                }
                _state = State.Handled;
                var eventId = EventDescription.Id;
                var notification = HandlingEventsNotificationsFactory.MarkedAsFalse(EventDescription, time, user, comment);
                // Removal and the new state both happen under the lock, so a concurrent caller
                // sees Handled and is refused.
                remove(eventId);
                EventDescription.AddNotification(notification);
                storeAndBroadcast(notification, UserIds);
            }

            return true;
        }
        
        /// <summary>
        /// Same rules and order as TryMarkEventAsFalse, with a different notification.
        /// </summary>
        public bool TryMarkEventAsDouble(UserIdentity user,
            string comment, 
            DateTime time,
            IEventsHandlingReporter reporter,
            Action<HandlingEventId> remove,
            Action<HandlingEventNotification, IReadOnlyList<UserId>> storeAndBroadcast)
        {
            if (!UserIds.Contains(user.Id))
            {
                reporter.UserNotAllowedToHandleEvent(user);
                return false;
            }

            lock (_syncRoot)
            {
                var canUpdate = IsInitialOrCapturedByHimself(_state, _operator, user, reporter);
                if (!canUpdate)
                {
                    return false;
                }
                _state = State.Handled;
                var eventId = EventDescription.Id;
                var notification = HandlingEventsNotificationsFactory.MarkedAsDouble(EventDescription, time, user, comment);
                remove(eventId);
                EventDescription.AddNotification(notification);
                storeAndBroadcast(notification, UserIds);
            }

            return true;
        }
        
        public bool TryCapture(UserIdentity user,
            DateTime time,
            IEventsHandlingReporter reporter,
            Action<HandlingEventNotification, IReadOnlyList<UserId>> storeAndBroadcast)
        {
            if (!UserIds.Contains(user.Id))
            {
                reporter.UserNotAllowedToHandleEvent(user);
                return false;
            }

            lock (_syncRoot)
            {
                var canUpdate = IsInitialOrCapturedByHimself(_state, _operator, user, reporter);
                if (!canUpdate)
                {
                    return false;
                }

                if (_state == State.Captured)
                {
                    return true; //it's already captured!
                }

                // The capturing operator is recorded; later release, comment and handle calls
                // compare against it.
                _state = State.Captured;
                _operator = user;
                var notification = HandlingEventsNotificationsFactory.Captured(EventDescription, time, user);
                EventDescription.AddNotification(notification);
                storeAndBroadcast(notification, UserIds);
            }

            return true;
        }

        public bool TryRelease(UserIdentity user, 
            string comment,
            DateTime time,
            IEventsHandlingReporter reporter,
            Action<HandlingEventNotification, IReadOnlyList<UserId>> storeAndBroadcast)
        {
            if (!UserIds.Contains(user.Id))
            {
                reporter.UserNotAllowedToHandleEvent(user);
                return false;
            }
            lock (_syncRoot)
            {
                // IsOperatorTheSame and IsCaptured together refuse only the initial and handled
                // states; a capture held by someone else is reported but accepted.
                var canUpdate = IsOperatorTheSame(_operator, user, _state, reporter);
                if (!canUpdate)
                {
                    return false;
                }

                var canRelease = IsCaptured(_state, _operator, reporter);
                if (!canRelease)
                {
                    return false;
                }
                _state = State.Initial;
                _operator = null;
                var notification = HandlingEventsNotificationsFactory.Released(EventDescription, time, user, comment);
                EventDescription.AddNotification(notification);
                storeAndBroadcast(notification, UserIds);
            }

            return true;
        }

        public bool TryAddHandlingStage(UserIdentity user, string comment, DateTime time, IEventsHandlingReporter reporter, Action<HandlingEventNotification, IReadOnlyList<UserId>> storeAndBroadcast)
        {
            if (!UserIds.Contains(user.Id))
            {
                reporter.UserNotAllowedToHandleEvent(user);
                return false;
            }

            lock (_syncRoot)
            {
                var canUpdate = IsOperatorTheSame(_operator, user, _state, reporter);
                if (!canUpdate)
                {
                    return false;
                }
                var canUpdateReleased = IsCaptured(_state, _operator, reporter);
                if (!canUpdateReleased)
                {
                    return false;
                }
                // Adds a stage without changing state or operator.
                var notification = HandlingEventsNotificationsFactory.Processing(EventDescription, time, user, comment);
                EventDescription.AddNotification(notification);
                storeAndBroadcast(notification, UserIds);
            }
            return true;
        }

        public bool TrySetEventHandled(
            UserIdentity user, 
            string comment,
            DateTime time,
            IEventsHandlingReporter reporter,
            Action<HandlingEventId> remove, Action<Trigger, DateTime> enableSilenceFor, Action<HandlingEventNotification, IReadOnlyList<UserId>> storeAndBroadcast)
        {
            if (!UserIds.Contains(user.Id))
            {
                reporter.UserNotAllowedToHandleEvent(user);
                return false;
            }
            lock (_syncRoot)
            {
                var canUpdate = IsOperatorTheSame(_operator, user, _state, reporter);
                if (!canUpdate)
                {
                    return false;
                }
                var canUpdateCaptured = IsCaptured(_state, _operator, reporter);
                if (!canUpdateCaptured)
                {
                    return false;
                }
                _state = State.Handled;
                var eventId = EventDescription.Id;
                var notification = HandlingEventsNotificationsFactory.Handled(EventDescription, time, user, comment);
                remove(eventId);
                // Silence starts at the action time, which during replay is the stored timestamp.
                enableSilenceFor(TriggeredEvent.Trigger, time);
                EventDescription.AddNotification(notification);
                storeAndBroadcast(notification, UserIds);
            }
            return true;
        }

        /// <summary>
        /// Driven by the timer, so no user check: a handled event returns false, an initial one
        /// true with no notice, and a captured one is released with a notice to the current users.
        /// </summary>
        public bool TryReleaseBecauseOfExpired(DateTime now, Action<HandlingEventNotification, IReadOnlyList<UserId>> storeAndBroadcast)
        {
            lock (_syncRoot)
            {
                if (_state == State.Handled)
                {
                    return false; //already handles
                }

                if (_state == State.Initial)
                {
                    return true;
                }
                _state = State.Initial;
                _operator = null;
                var notification = HandlingEventsNotificationsFactory.ReleasedBecauseOfExpired(EventDescription, now);
                EventDescription.AddNotification(notification);
                storeAndBroadcast(notification, UserIds);
            }
            return true;
        }

        /// <summary>
        /// Refused when the next level has no users or the event is handled. The description is
        /// cloned with the new escalate time, the level start and priority move on, and the
        /// escalation notice goes to the previous level's users before UserIds becomes the union,
        /// so [A, B] and [B, C] give A, B and C.
        /// </summary>
        public bool TryEscalate(TimeSpan? escalateTime, uint priority, IReadOnlyList<UserId> nextLevelUsers, DateTime now, Action<HandlingEventNotification, IReadOnlyList<UserId>> storeAndBroadcast)
        {
            if (nextLevelUsers.Count == 0)
            {
                return false;
            }
            lock (_syncRoot)
            {
                if (_state == State.Handled)
                {
                    return false; //already handles
                }
                
                var joinUsersSet = new HashSet<UserId>(UserIds.Concat(nextLevelUsers)).ToList();

                EventDescription = EventDescription.Clone(escalateTime);
                CurrentLevelTime = now;
                CurrentPriority = priority;
                var notification = HandlingEventsNotificationsFactory.Escalated(EventDescription, now);
                EventDescription.AddNotification(notification);
                storeAndBroadcast(notification, UserIds);
                UserIds = joinUsersSet;
            }
            return true;
        }

        /// <summary>
        /// Gate for mark-false, mark-double and capture: the initial state passes, a capture passes
        /// only for its own operator, the handled state fails, and each refusal is reported.
        /// </summary>
        private static bool IsInitialOrCapturedByHimself(State state, UserIdentity? @operator, UserIdentity user, IEventsHandlingReporter reporter)
        {
            switch (state)
            {
                case State.Initial:
                    return true;

                case State.Captured: 
                    if (user.Id == @operator?.Id)
                    {
                        return true;
                    }
                    reporter.EventIsCapturedBy(@operator!);
                    return false;
                case State.Handled:
                    reporter.EventHandledBy(@operator!);
                    return false;
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Second gate for release, comment and handle, checked after IsOperatorTheSame; the
        /// handled state refuses and reports who handled it.
        /// </summary>
        private static bool IsCaptured(State state, UserIdentity? @operator, IEventsHandlingReporter reporter)
        {
            switch (state)
            {
                case State.Initial:
                    reporter.EventIsNotCaptured();
                    return true; // For some reason operator claims that event is released.
                                 // Probably WEB-service was temporary broken and storage service was updated, 
                                 // but WEB-service in fact wasn't aware about updates and continued to show old Initial events.
                                 // We have to ignore this and handle event anyway.
                case State.Captured:
                    return true;
                case State.Handled:
                    reporter.EventHandledBy(@operator!);
                    return false;
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// First gate for release, comment and handle: a match with the recorded operator passes at
        /// once; otherwise the handled and initial states refuse, and a capture by someone else
        /// passes as the comment below describes.
        /// </summary>
        private static bool IsOperatorTheSame(UserIdentity? @operator, UserIdentity user, State state, IEventsHandlingReporter reporter)
        {
            if (@operator?.Id == user.Id)
            {
                return true;
            }

            switch (state)
            {
                case State.Captured:
                    reporter.EventIsCapturedBy(@operator!);
                    return true; // For some reason operator tries to update event captured by another user.
                                 // Probably WEB-service was temporary broken and storage service was updated, 
                                 // but WEB-service in fact wasn't aware about updates and continued to show event captured by the first operator.
                                 // We have to handle this and ignore operator. 
                case State.Handled:
                    reporter.EventHandledBy(@operator!);
                    return false;
                default:
                    reporter.EventIsNotCaptured();
                    return false;
            }
        }

        /// <summary>
        /// Handled is terminal; Captured goes back to Initial through release or expiry.
        /// </summary>
        private enum State
        {
            Initial,
            Captured,
            Handled,
        }
    }
}
