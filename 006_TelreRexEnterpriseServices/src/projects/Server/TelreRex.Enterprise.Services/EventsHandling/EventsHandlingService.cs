/*
 * Links analytics servers to the event-handling dispatcher. On start it loads the events-handling
 * config and subscribes to every analytics server that a trigger's channels name. It then builds a
 * HandlingEventsDispatcher, which gets each new event and serves history, event streams and
 * handling actions to users. Config-change events go through a four-second delayed refresh. A
 * trigger change rebuilds the server subscriptions; a role change only passes the new config to
 * the dispatcher. The subscription dictionary is shared by ApplyConfig, the server-removal handler
 * and StopAsync under one lock.
 */
using System.Diagnostics.CodeAnalysis;

using Guardant;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.EventsHandling;

public class EventsHandlingService : IEventsHandlingService, IHostedService
{
	private readonly IEventsHandlingConfigStorage _configStorage;
	private readonly IAnalyticsServersConfigurationRepository _serversRepository;
	private readonly IRolesRepository _rolesRepository;
	private readonly IUsersRepository _usersRepository;
	private readonly IEventsHandlingHistoryStorage _historyWriter;
	private readonly IConnectedAnalyticsServersWatcher _analyticsServersWatcher;
	private readonly ILocalTimeService _timeService;
	private readonly ITitlesCache<AnalyticsServerId> _titlesCache;
	private readonly IHandlingEventsReportersFactory _reporterFactory;
	/// <summary>
	/// Runs RefreshConfig with a four-second delay; the bool it is invoked with arrives there as
	/// hasTriggersBeenChanged.
	/// </summary>
	private readonly DelayedAsyncAction<bool> _refreshConfig;
	private readonly uint _maxActiveEventsCount;
	/// <summary>
	/// Guards only _analyticsServersSubscriptions; the dispatcher and _config are not read or
	/// written under it.
	/// </summary>
	private readonly object _subscriptionsSyncRoot = new();
	/// <summary>
	/// Stays null until a config has been loaded, and is reset to null by StopAsync; every public
	/// query or action falls back to an empty or false result while it is null.
	/// </summary>
	private HandlingEventsDispatcher? _dispatcher;
	/// <summary>
	/// Last config loaded with success, kept so that a server-list change can reapply it without
	/// reading storage again.
	/// </summary>
	private Config? _config;

	/// <summary>
	/// One event source for each analytics server that at least one trigger channel refers to,
	/// keyed by server id.
	/// </summary>
	private readonly Dictionary<AnalyticsServerId, IAnalyticsEventsSource<AnalyticsServerId>>
		_analyticsServersSubscriptions = new();
	
	public EventsHandlingService(IEventsHandlingConfigStorage configStorage,
	                             IAnalyticsServersConfigurationRepository serversRepository, IRolesRepository rolesRepository, IUsersRepository usersRepository,
		IEventsHandlingHistoryStorage historyWriter, IConnectedAnalyticsServersWatcher analyticsServersWatcher, ILocalTimeService timeService, ITitlesCache<AnalyticsServerId> titlesCache, IHandlingEventsReportersFactory reporterFactory, uint maxActiveEventsCount)
	{
		_configStorage = configStorage;
		_serversRepository = serversRepository;
		_rolesRepository = rolesRepository;
		_usersRepository = usersRepository;
		_historyWriter = historyWriter;
		_analyticsServersWatcher = analyticsServersWatcher;
		_timeService = timeService;
		_titlesCache = titlesCache;
		_reporterFactory = reporterFactory;
		_maxActiveEventsCount = maxActiveEventsCount;
		_refreshConfig = new DelayedAsyncAction<bool>(RefreshConfig, TimeSpan.FromSeconds(4));
	}
	
	

	/// <summary>
	/// Server events are hooked before the config is read. ApplyConfig runs before the dispatcher
	/// exists, so events from new subscriptions that arrive in between are dropped by the
	/// null-conditional in SubscriptionOnNewEvent. If storage returns no config, no dispatcher is
	/// built here; a later config-change refresh builds it.
	/// </summary>
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		_analyticsServersWatcher.ServersListChanged += AnalyticsServersWatcherOnServersListChanged;
		_serversRepository.ServerRemoved += ServersRepositoryOnServerRemoved;
		using var reporter = _reporterFactory.CreateRepositoryReporter(LogLevel.Error);
		var config = await _configStorage.TryGetEventsHandlingConfigAsync(reporter, cancellationToken);
		if (config != null)
		{
			ApplyConfig(config);
			_dispatcher = await HandlingEventsDispatcher.CreateNewAsync(config, _timeService, _historyWriter,
				_rolesRepository,_usersRepository, _titlesCache, _maxActiveEventsCount, _reporterFactory, cancellationToken);
			_config = config;
		}

		_configStorage.ConfigGroupTriggersChanged += OnTriggersChanged;
		_configStorage.ConfigGroupRolesChanged += OnRolesChanged;
	}

	/// <summary>
	/// Handlers are detached and the delayed refresh is disposed first, so no refresh can recreate
	/// state after teardown. Subscriptions are then removed from a ToList copy, because
	/// RemoveSubscription changes the dictionary. Interlocked.Exchange takes the dispatcher and
	/// leaves null behind, so it is disposed only once.
	/// </summary>
	public async Task StopAsync(CancellationToken cancellationToken)
	{
		_analyticsServersWatcher.ServersListChanged -= AnalyticsServersWatcherOnServersListChanged;
		_serversRepository.ServerRemoved -= ServersRepositoryOnServerRemoved;
		_configStorage.ConfigGroupRolesChanged -= OnRolesChanged;
		_configStorage.ConfigGroupTriggersChanged -= OnTriggersChanged;
		await _refreshConfig.DisposeAsync();

		lock (_subscriptionsSyncRoot)
			foreach (var (id, sub) in _analyticsServersSubscriptions.ToList())
				RemoveSubscription(id, sub);

		var dispatcher = Interlocked.Exchange(ref _dispatcher, null);
		if (dispatcher != null)
			await dispatcher.DisposeAsync();
	}

	public IReadOnlyList<EventFullDescription> GetHistoryFor(UserId userId, int historyDepth)
	{
		return _dispatcher?.GetHistoryFor(userId, historyDepth) ?? Array.Empty<EventFullDescription>();
	}

	public IAsyncEnumerable<NewEventDescription> StreamNewEventsFor(UserId userId, CancellationToken cancellationToken)
	{
		return _dispatcher?.StreamNewEventsFor(userId, cancellationToken) ?? AsyncEnumerable.Empty<NewEventDescription>();
	}

	public IAsyncEnumerable<HandlingEventNotification> StreamNotificationsFor(
		UserId userId,
		CancellationToken cancellationToken)
	{
		return _dispatcher?.StreamNotificationsFor(userId, cancellationToken) ?? AsyncEnumerable.Empty<HandlingEventNotification>();
	}

	public Task<IReadOnlyList<EventFullDescription>> GetUnhandledEventsAsync(UserId userId, DateTime startTime, int count, CancellationToken cancellationToken)
	{
		return _dispatcher?.GetUnhandledEventsAsync(userId, startTime, count, cancellationToken) ?? Task.FromResult<IReadOnlyList<EventFullDescription>>(Array.Empty<EventFullDescription>());
	}

	/// <summary>
	/// The out value is cleared whenever the dispatcher is missing or reports no cached entry,
	/// which keeps the NotNullWhen(true) contract.
	/// </summary>
	public bool TryGetCachedHistory(HandlingEventId eventId, [NotNullWhen(true)] out EventFullDescription? @event)
	{
		if (_dispatcher?.TryGetCachedHistory(eventId, out @event) == true)
			return true;
		@event = default;
		return false;
	}

	/// <summary>
	/// Each handling action forwards to the dispatcher and returns false when there is none.
	/// </summary>
	public bool MarkEventAsFalse(HandlingEventId eventId, UserIdentity user, string? comment, NotifyEventIsFalseAction notify, IEventsHandlingReporter reporter)
	{
		return _dispatcher?.MarkEventAsFalse(eventId, user, comment, reporter) ?? false;
	}

	public bool MarkEventAsDouble(HandlingEventId eventId, UserIdentity user, string? comment, NotifyEventIsDoubleAction notify, IEventsHandlingReporter reporter)
	{
		return _dispatcher?.MarkEventAsDouble(eventId, user, comment, reporter) ?? false;
	}

	public bool CaptureEvent(HandlingEventId eventId, UserIdentity user, NotifyEventCapturedAction notify, IEventsHandlingReporter reporter)
	{
		return _dispatcher?.CaptureEvent(eventId, user, reporter) ?? false;
	}

	public bool ReleaseEvent(HandlingEventId eventId, UserIdentity user, string? comment, NotifyEventReleasedAction notify, IEventsHandlingReporter reporter)
	{
		return _dispatcher?.ReleaseEvent(eventId, user, comment, reporter) ?? false;
	}

	public bool AddEventHandlingComment(HandlingEventId eventId, UserIdentity user, string comment, NotifyEventProcessingAction notify, IEventsHandlingReporter reporter)
	{
		return _dispatcher?.AddEventHandlingComment(eventId, user, comment, reporter) ?? false;
	}

	public bool SetEventHandled(HandlingEventId eventId, UserIdentity user, string comment, NotifyEventHandledAction notify, IEventsHandlingReporter reporter)
	{
		return _dispatcher?.SetEventHandled(eventId, user, comment, reporter) ?? false;
	}

	/// <summary>
	/// New events are dropped and only traced while the cached Guardant event-confirmation value is
	/// false; otherwise they go to the dispatcher if one exists.
	/// </summary>
	private void SubscriptionOnNewEvent(AnalyticsEvent<AnalyticsServerId> @event)
	{
		if (!GuardantService.Instance.EventConfirmationCachedValue)
		{
			_reporterFactory
				.CreateDispatcherLogger()
				.Trace("NewEvent received {eventId} but license is missing", @event.Id);
			return;
		}
		
		_dispatcher?.OnNewEvent(@event);
	}
	

	/// <summary>
	/// Roles don't change which channels are watched, so false skips the subscription rebuild.
	/// </summary>
	private void OnRolesChanged()
	{
		_refreshConfig.Invoke(false);
	}
	
	/// <summary>
	/// Triggers decide which servers, channel indices and event kinds are subscribed, so true asks
	/// for a rebuild.
	/// </summary>
	private void OnTriggersChanged()
	{
		_refreshConfig.Invoke(true);
	}

	/// <summary>
	/// A config read that fails or returns null leaves the current subscriptions, dispatcher and
	/// _config as they are. If start found no config, this is where the dispatcher is first
	/// created.
	/// </summary>
	private async Task RefreshConfig(DelayedAsyncAction<bool> _, bool hasTriggersBeenChanged, CancellationToken cancellationToken)
	{
		using var reporter = _reporterFactory.CreateRepositoryReporter(LogLevel.Error);
		var config = await _configStorage.TryGetEventsHandlingConfigAsync(reporter, cancellationToken);
		if (config == null)
			return;

		_config = config;
		if (hasTriggersBeenChanged)
		{
			ApplyConfig(config);
		}

		if (_dispatcher == null)
			_dispatcher = await HandlingEventsDispatcher.CreateNewAsync(config, _timeService, _historyWriter,
				_rolesRepository,_usersRepository, _titlesCache, _maxActiveEventsCount, _reporterFactory, cancellationToken);
		else
			_dispatcher.ApplyConfig(config);
	}

	/// <summary>
	/// Reapplies the last config so subscriptions follow servers that connect or disconnect; it
	/// does nothing before any config has loaded.
	/// </summary>
	private void AnalyticsServersWatcherOnServersListChanged(IConnectedServersWatcher<AnalyticsServerId> sender, ServersListChangedArgs<ServerIdentity<AnalyticsServerId>> args)
	{
		if (_config != null)
		{
			ApplyConfig(_config);
			_dispatcher?.ApplyConfig(_config);
		}
	}

	/// <summary>
	/// Builds one subscribe request per server from the channels of AnalyticsEventTrigger triggers;
	/// other trigger types and channels that are not ChannelId&lt;AnalyticsServerId&gt; are
	/// ignored. For example, trigger T1 (kind K1) on server A channels 1 and 2, and trigger T2
	/// (kind K2) on A channel 2 and B channel 5, give A: {(1,K1),(2,K1),(2,K2)} and B: {(5,K2)}.
	/// </summary>
	private void ApplyConfig(Config config)
	{
		var triggers = config.Groups
			.SelectMany(g => g.Triggers);

		var subscriptions = new Dictionary<AnalyticsServerId, EventsSubscribeRequest>();
		foreach (var trigger in  triggers
			.OfType<AnalyticsEventTrigger>())
		{
			foreach (var taskChannelId in trigger.Channels)
			{
				if (taskChannelId is ChannelId<AnalyticsServerId> rtspChannel)
				{
					var server = rtspChannel.ServerId;
					if (!subscriptions.TryGetValue(server, out var request))
					{
						request = new EventsSubscribeRequest();
						subscriptions[server] = request;
					}
					
					request.Add(taskChannelId.Index, trigger.EventKind);
				}
			}
		}
		
		lock (_subscriptionsSyncRoot)
		{
			foreach (var (serverId, request) in subscriptions)
			{
				// An existing source is updated in place with Apply; otherwise a new source is
				// opened and its NewEvent handler is attached.
				if (_analyticsServersSubscriptions.TryGetValue(serverId, out var subscr))
					subscr.Apply(request);
				else
				{
					var logger = _reporterFactory.CreateEventsSourceLogger<AnalyticsServerId>(serverId);
					subscr = _analyticsServersWatcher.SubscribeForEvents(serverId, request, logger);
					_analyticsServersSubscriptions.Add(serverId, subscr);
					subscr.NewEvent += SubscriptionOnNewEvent;
				}
			}
			
			// Servers that no trigger refers to any more lose their subscription. The ToList copy
			// lets RemoveSubscription change the dictionary during the loop.
			foreach (var (serverId, subscr) in _analyticsServersSubscriptions.ToList().ExceptBy(subscriptions.Keys, pair => pair.Key))
				RemoveSubscription(serverId, subscr);
		}
	}

	/// <summary>
	/// Callers hold _subscriptionsSyncRoot. The handler is detached before Dispose so the disposed
	/// source no longer reaches SubscriptionOnNewEvent.
	/// </summary>
	private void RemoveSubscription(AnalyticsServerId serverId, IAnalyticsEventsSource<AnalyticsServerId> sub)
	{
		_analyticsServersSubscriptions.Remove(serverId);
		sub.NewEvent -= SubscriptionOnNewEvent;
		sub.Dispose();
	}
	
	/// <summary>
	/// Drops the subscription of a removed server if one exists. A later ApplyConfig creates it
	/// again if triggers still name that server.
	/// </summary>
	private void ServersRepositoryOnServerRemoved(AnalyticsServerId serverId)
	{
		lock (_subscriptionsSyncRoot)
		{
			if (_analyticsServersSubscriptions.TryGetValue(serverId, out var sub))
				RemoveSubscription(serverId, sub);
		}
	}
}
