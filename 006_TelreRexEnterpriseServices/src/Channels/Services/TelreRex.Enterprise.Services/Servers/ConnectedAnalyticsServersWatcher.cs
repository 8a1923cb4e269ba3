/*
 * Keeps live sessions to the analytics servers stored in a configuration repository, with one
 * background loop per server. StartAsync loads every stored server and starts a loop for each
 * through AddServer, then follows the repository's add, update and remove events. Each loop
 * connects with retries through TryConnectInternalAsync, publishes the server in _connectedServers
 * and raises ServersListChanged, then checks its status every 30 seconds until a check fails or
 * the loop is cancelled, and then connects again. _cancellations holds each loop's cancellation
 * source, and _lifeTime is linked into all of them so that StopAsync ends every loop. Callers read
 * keys, channel info, snapshots and errors, and build event sources whose tokens are signed with a
 * connected server's key.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreRex.Analytics.SDK;
using TelreRex.Analytics.SDK.Http;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Cache;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Services.System;
using TelreRex.Enterprise.Services.Users;
using IAnalyticsEventsSource = TelreRex.Enterprise.Domain.Servers.Connection.IAnalyticsEventsSource<TelreRex.Enterprise.Domain.Shared.AnalyticsServerId>;
using IConnectedAnalyticsServersWatcher = TelreRex.Enterprise.Domain.Servers.Connection.IConnectedAnalyticsServersWatcher;
using IConnectToServerReporter = TelreRex.Enterprise.Domain.Servers.Connection.IConnectAnalyticsServerReporter;
using IServersConfigurationRepository = TelreRex.Enterprise.Domain.Servers.Config.IServersConfigurationRepository<TelreRex.Enterprise.Domain.Shared.AnalyticsServerId, TelreRex.Enterprise.Domain.Servers.Config.AnalyticsServerConfiguration, TelreRex.Enterprise.Domain.Servers.Config.AnalyticsServerIdentity>;
using ITitlesCache = TelreRex.Enterprise.Domain.Infrastructure.ITitlesCache<TelreRex.Enterprise.Domain.Shared.AnalyticsServerId>;

namespace TelreRex.Enterprise.Services.Servers;

public class ConnectedAnalyticsServersWatcher
    : IConnectedAnalyticsServersWatcher, IConnectedServersWatcher<AnalyticsServerId>, IHostedService
{
    #region Types

    /// <summary>
    /// Per-server state for one successful connection: the HTTP session, the parsed API version,
    /// the request parameters (address and timeout) and the server's key. Description and
    /// ServerInfo can be set because UpdateTitles replaces them while the context stays in
    /// _connectedServers.
    /// </summary>
    private sealed class ServerContext
    {
        #region Properties

        public AnalyticServiceHttp Session { get; }

        public Version ApiVersion { get; }

        public RequestParameters RequestParameters { get; }

        /// <summary>
        /// Never empty here, because TryConnectInternalAsync rejects a null or empty key;
        /// SubscribeForEvents signs tokens with it and TryGetKey hands it out.
        /// </summary>
        public byte[] Key { get; }

        public AnalyticsServerDescription Description { get; set; }

        public AnalyticsServerInfo ServerInfo { get; set; }

        #endregion

        #region Ctor

        public ServerContext(
            AnalyticServiceHttp session, Version apiVersion, RequestParameters requestParameters,
            byte[] key, AnalyticsServerDescription description, AnalyticsServerInfo serverInfo)
        {
            Session = session;
            ApiVersion = apiVersion;
            RequestParameters = requestParameters;
            Key = key;
            Description = description;
            ServerInfo = serverInfo;
        }

        #endregion
    }

    #endregion

    #region IConnectedServersWatcher

    /// <summary>
    /// Raised with Add by OnServerConnected and with Remove by OnServerDisconnected, on the server
    /// loop's thread pool task rather than on any caller's thread.
    /// </summary>
    public event Action<IConnectedServersWatcher<AnalyticsServerId>, ServersListChangedArgs<ServerIdentity<AnalyticsServerId>>>? ServersListChanged;

    /// <summary>
    /// Both accessors are empty, so handlers attached through this interface are dropped and this
    /// event is never raised.
    /// </summary>
    event Action<IConnectedServersWatcher<AnalyticsServerId>, ServerDescription<AnalyticsServerId>>?
        IConnectedServersWatcher<AnalyticsServerId>.BeforeDisconnect
    {
        add { }
        remove { }
    }

    public IApprovedUsersMap<AnalyticsServerId, AnalyticsServerPermissions> UsersMap => ApprovedUsersMap;

    public ITitlesCache TitlesCache => _titlesCache;

    public ITimesService<AnalyticsServerId> TimesService => _timesService;

    /// <summary>
    /// Set to true by StopAsync; nothing in this class sets it back to false.
    /// </summary>
    public bool Disposed { get; private set; }

    #endregion

    #region Fields

    /// <summary>
    /// Login name sent with the configured password during JWT authentication.
    /// </summary>
    private const string DefaultLoginName = "ExternalAuthService";

    /// <summary>
    /// Wait between two failed connect attempts in ConnectLoopAsync.
    /// </summary>
    private static readonly TimeSpan ConnectTriesInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Wait before each status check while a server is connected.
    /// </summary>
    private static readonly TimeSpan ConnectionChecksInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Timeout placed in the RequestParameters of every session, so each request made through it
    /// uses it.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(8);

    private IAnalyticsServersConfigurationRepository ServersRepository { get; }

    private readonly AnalyticsServersTitlesCache _titlesCache;

    private readonly TimesService<AnalyticsServerId> _timesService;

    private ApprovedUsersMap<AnalyticsServerId, AnalyticsServerPermissions> ApprovedUsersMap { get; }
        = new();

    /// <summary>
    /// Per-server error texts: the logger writes into them through GetOrCreateFor, ConnectLoopAsync
    /// clears them before each attempt and TryGetLastError reads them.
    /// </summary>
    private ErrorsContainer<AnalyticsServerId> LastErrors { get; } = new();

    /// <summary>
    /// Holds only servers whose loop is between OnServerConnected and OnServerDisconnected;
    /// TryGetKey, TryGetServerInfo, GetSnapshot and UpdateTitles see only these.
    /// </summary>
    private readonly ConcurrentDictionary<AnalyticsServerId, ServerContext> _connectedServers = new();

    /// <summary>
    /// One entry per server with a running loop. AddServer's GetOrAdd ignores a second add for an
    /// id already present, and RemoveServer and StopAsync take the entry out before cancelling it.
    /// </summary>
    private readonly ConcurrentDictionary<AnalyticsServerId, CancellationTokenSource> _cancellations = new();

    /// <summary>
    /// Linked into every server loop and into TryConnectAsync, so cancelling it in StopAsync aborts
    /// all of them.
    /// </summary>
    private readonly CancellationTokenSource _lifeTime = new();

    private readonly IJwtFactory _tokensCreator;

    private readonly IReportersFactory _reportersFactory;

    private readonly IAnalyticsServersWatcherLogger _logger;

    #endregion

    #region Ctor

    public ConnectedAnalyticsServersWatcher(
        IAnalyticsServersConfigurationRepository serversRepository, Func<DateTime> getOwnTime,
        IJwtFactory tokensCreator, IReportersFactory reportersFactory)
    {
        ServersRepository = serversRepository;
        _titlesCache = new();
        // Server times for TimesService come from TryGetServerTime.
        _timesService = new(getOwnTime, TryGetServerTime);
        _tokensCreator = tokensCreator;
        _reportersFactory = reportersFactory;
        // The logger gets LastErrors.GetOrCreateFor, so the errors it reports for a server end up
        // in that server's entry.
        _logger = _reportersFactory.CreateAnalyticsServersWatcherLogger(LastErrors.GetOrCreateFor);
    }

    #endregion

    #region Operations

    /// <summary>
    /// A null result from GetAllAsync starts no loops, yet the repository events are still
    /// subscribed below. A cancellation between servers stops adding further servers, but the
    /// subscription still happens.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using var allServersReporter =
            _reportersFactory.CreateRepositoryReporter(stuff: null, LogLevel.Error, nameof(StartAsync));
        var allServers = await ((IServersConfigurationRepository)ServersRepository).GetAllAsync(
            allServersReporter, cancellationToken);
        if (allServers != null)
        {
            // Seeds the titles cache with the stored servers before any of them is connected.
            _titlesCache.Start(allServers);

            var allServersIds = allServers.Select(s => s.ServerId);
            foreach (var serverId in allServersIds)
            {
                using var reporter = _reportersFactory.CreateServerConfigurationReporter(
                    LastErrors.GetOrCreateFor(serverId), LogLevel.Error, nameof(StartAsync));

                // Each server's full configuration is read separately; a null result, with its
                // error going to that server's LastErrors entry, skips that server.
                var cfg = await ((IServersConfigurationRepository)ServersRepository)
                    .TryGetServerConfigurationAsync(serverId, reporter, cancellationToken);
                if (cfg != null)
                {
                    // Returns at once, because the connection is made on a background task.
                    AddServer(cfg);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        ((IServersConfigurationRepository)ServersRepository).ServerAdded += ServersRepositoryOnServerAdded;
        ((IServersConfigurationRepository)ServersRepository).ServerUpdated += ServersRepositoryOnServerUpdated;
        ((IServersConfigurationRepository)ServersRepository).ServerRemoved += ServersRepositoryOnServerRemoved;
    }

    /// <summary>
    /// Marks the watcher disposed, detaches the repository handlers so no new loops start, then
    /// cancels every loop. It does not wait for the loops; each one ends when it next observes its
    /// cancelled token.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        Disposed = true;

        ((IServersConfigurationRepository)ServersRepository).ServerAdded -= ServersRepositoryOnServerAdded;
        ((IServersConfigurationRepository)ServersRepository).ServerUpdated -= ServersRepositoryOnServerUpdated;
        ((IServersConfigurationRepository)ServersRepository).ServerRemoved -= ServersRepositoryOnServerRemoved;

        // Keys gives a snapshot of the ids, and TryRemove skips any id that a concurrent
        // RemoveServer has already taken out.
        foreach (var id in _cancellations.Keys)
        {
            if (_cancellations.TryRemove(id, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
            }
        }

        _titlesCache.Stop();

        // Cancelling _lifeTime also cancels the linked tokens of any TryConnectAsync call still in
        // progress.
        if (!_lifeTime.IsCancellationRequested)
        {
            _lifeTime.Cancel();
        }

        _lifeTime.Dispose();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Succeeds only while the server is connected; otherwise it returns false with an empty array.
    /// </summary>
    public bool TryGetKey(AnalyticsServerId serverId, out byte[] key)
    {
        if (_connectedServers.TryGetValue(serverId, out var context))
        {
            key = context.Key;
            return true;
        }

        key = Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// Builds a new list of the connected servers' descriptions, so later changes to the dictionary
    /// do not show up in a list already returned.
    /// </summary>
    public IReadOnlyList<ServerDescription<AnalyticsServerId>> GetSnapshot()
        => _connectedServers.Values.Select(context => context.Description).ToList();

    public bool TryGetLastError(AnalyticsServerId serverId, [NotNullWhen(true)] out string? error)
        => LastErrors.TryGetAll(serverId, out error);

    /// <summary>
    /// On a miss it returns false and an info object with an empty channel index list.
    /// </summary>
    public bool TryGetServerInfo(
        AnalyticsServerId serverId, out AnalyticsServerInfo serverInfo)
    {
        if (_connectedServers.TryGetValue(serverId, out var context))
        {
            serverInfo = context.ServerInfo;
            return true;
        }

        serverInfo = new(Array.Empty<uint>());
        return false;
    }

    /// <summary>
    /// Connects to an address that may not be configured yet; the server id comes from the server's
    /// own answer. On success it copies the errors collected by the caller's reporter into
    /// LastErrors for that id, builds a configuration from the address, password and returned name,
    /// and gives the live context to AddServer so the loop starts with it instead of connecting
    /// again. If a loop for that id already exists, GetOrAdd keeps it and this context is not used.
    /// </summary>
    public async Task<AnalyticsServerDescription?> TryConnectAsync(
        ServerAddress address, string password,
        IConnectToServerReporter reporter, Func<IReadOnlyList<string>> getReporterErrors,
        CancellationToken cancellationToken)
    {
        // Linked so that either the caller or StopAsync can abort the attempt.
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifeTime.Token);

        var connectResult = await TryConnectInternalAsync(
            oldServerId: null, address, password, reporter, combined.Token);
        if (connectResult == null)
        {
            return null;
        }

        var serverId = connectResult.Description.Id;

        // Called after the attempt so the list holds what the reporter gathered during it.
        LastErrors.CopyFrom(serverId, getReporterErrors());

        var newCfg = new AnalyticsServerConfiguration(
            serverId, address, password, connectResult.Description.Name);
        AddServer(newCfg, connectResult);

        return connectResult.Description;
    }

    /// <summary>
    /// Cancels the server's loop. Removal from _connectedServers and the Remove event come later,
    /// once KeepConnectionLoopAsync sees the cancellation.
    /// </summary>
    public void TryDisconnect(AnalyticsServerId serverId)
    {
        RemoveServer(serverId);
    }

    /// <summary>
    /// Returns the event source at once and passes the local function to it as a factory. Each time
    /// the function is invoked it looks up _connectedServers again, so after a reconnect it uses
    /// the new context and key.
    /// </summary>
    public IAnalyticsEventsSource SubscribeForEvents(
        AnalyticsServerId serverId, EventsSubscribeRequest request, IEventsSourceLogger reporter)
    {
        bool TryCreateConnectionArgs(
            IEventsSourceLogger logger,
            [NotNullWhen(true)] out AnalyticsServerEventsSource.ConnectionArgs? args)
        {
            if (!_connectedServers.TryGetValue(serverId, out var context))
            {
                logger.Trace("Can't subscribe for events because server disconnected");
                args = null;
                return false;
            }

            // As written, TryGetServerTime always succeeds and returns the local clock.
            if (!TryGetServerTime(serverId, out var serverTime))
            {
                logger.Trace("Can't get server time");
                args = null;
                return false;
            }

            // Token subject with an empty Guid id and only the EventsHandling permission, signed
            // with this server's key and stamped with the server time.
            var user = new AuthenticatedUser<AnalyticsServerPermissions>(
                new UserIdentity(new UserId(Guid.Empty), new UserName("", "EventsHandlingStream")),
                AnalyticsServerPermissions.EventsHandling);

            if (!_tokensCreator.TryCreateToken(
                    user, context.Key, serverTime, logger, out var token))
            {
                args = null;
                return false;
            }

            // Connection arguments carry the server's base URI together with the token just
            // created.
            args = new(context.RequestParameters.ServerAddress, token);
            return true;
        }

        return new AnalyticsServerEventsSource(
            serverId, TryCreateConnectionArgs, request, reporter);
    }

    /// <summary>
    /// Refreshes names and channels of the servers connected at the time of iteration; enumerating
    /// the ConcurrentDictionary tolerates concurrent adds and removes. If the info request fails,
    /// the channel step for that server is skipped. Any exception, cancellation included, is logged
    /// and the next server is tried, so a cancelled token makes the remaining requests fail one by
    /// one rather than ending the method.
    /// </summary>
    public async Task UpdateTitles(CancellationToken cancellationToken)
    {
        foreach (var (serverId, server) in _connectedServers)
        {
            var session = server.Session;
            var requestParameters = server.RequestParameters;
            var address = new ServerAddress(server.RequestParameters.ServerAddress);
            try
            {
                var serverInfo = await session.Server.GetServerInfoAsync(
                    requestParameters, cancellationToken);
                if (server.Description.Name != serverInfo.Name)
                {
                    _titlesCache.UpdateTitles(serverId, serverInfo.Name);
                    // A new description object replaces the old one, so lists already returned by
                    // GetSnapshot keep the old name.
                    server.Description = new(
                        serverId, address, serverInfo.Name);

                    using var reporter = _reportersFactory.CreateServerConfigurationReporter(
                        stuff: null, LogLevel.Trace, nameof(UpdateTitles));
                    // Persisted with _lifeTime's token rather than the caller's, so only StopAsync
                    // can abort this write.
                    await ((IServersConfigurationRepository)ServersRepository).TryUpdateLastKnownTitleAsync(
                        serverId, serverInfo.Name, reporter, _lifeTime.Token);
                }
            }
            catch (Exception ex)
            {
                _logger.GetServerInfoError(serverId, address, ex.Message);
                continue;
            }

            try
            {
                var channelsList = await session.Channels.GetAnalyticsChannelsInfoAsync(
                    requestParameters, cancellationToken);
                // Replaced with the channel indices cast to uint; ToDictionary throws on a
                // duplicate index, which is caught and logged below.
                server.ServerInfo = new(channelsList
                    .Select(c => (uint)c.Index).ToList());
                _titlesCache.UpdateChannelsTitles(
                    serverId, channelsList.ToDictionary(c => (uint)c.Index, c => c.Name));
            }
            catch (Exception ex)
            {
                _logger.UpdateTitlesError(serverId, address, ex.Message);
            }
        }
    }

    #endregion

    #region Internals

    /// <summary>
    /// Runs on the thread pool once per AddServer. A context passed from TryConnectAsync is
    /// published and monitored first, without reconnecting. After that the loop repeats: connect
    /// with retries, publish, persist the title if it changed, monitor, then unpublish, until the
    /// token is cancelled. When ConnectLoopAsync returns null on cancellation, the while condition
    /// ends the loop.
    /// </summary>
    private async Task StartServerLoop(
        ServerContext? existingConnection, AnalyticsServerConfiguration cfg,
        CancellationToken cancellationToken)
    {
        // Combines the per-server token with _lifeTime; it is disposed when the loop exits.
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifeTime.Token);
        var cancellationTokenWithLifeTime = combined.Token;

        var serverId = cfg.ServerId;
        if (existingConnection != null)
        {
            OnServerConnected(existingConnection);

            await KeepConnectionLoopAsync(existingConnection, cancellationTokenWithLifeTime);

            OnServerDisconnected(serverId);
        }

        while (!cancellationTokenWithLifeTime.IsCancellationRequested)
        {
            var connectResult = await ConnectLoopAsync(cfg, cancellationTokenWithLifeTime);
            if (connectResult != null)
            {
                OnServerConnected(connectResult);

                // Compared with the title held in the configuration this loop was started with;
                // that configuration is never updated here.
                if (cfg.LastKnownTitle != connectResult.Description.Name)
                {
                    using var reporter = _reportersFactory.CreateServerConfigurationReporter(
                        stuff: null, LogLevel.Trace, nameof(StartServerLoop));
                    await ((IServersConfigurationRepository)ServersRepository).TryUpdateLastKnownTitleAsync(
                        serverId, connectResult.Description.Name, reporter, _lifeTime.Token);
                }

                await KeepConnectionLoopAsync(connectResult, cancellationTokenWithLifeTime);

                OnServerDisconnected(serverId);
            }
        }
    }

    /// <summary>
    /// Retries every 10 seconds until a connection succeeds or the token is cancelled. Errors are
    /// cleared before each attempt, so LastErrors shows only the latest attempt. A server that
    /// answers with another id is rejected: with configured id A and returned id B, IdConflict(A,
    /// B) is logged, the context is dropped and the attempt is repeated after the delay.
    /// </summary>
    private async Task<ServerContext?> ConnectLoopAsync(
        AnalyticsServerConfiguration cfg, CancellationToken cancellationToken)
    {
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            var serverId = cfg.ServerId;
            LastErrors.RemoveErrors(serverId);

            var connectedInstance = await TryConnectInternalAsync(
                serverId, cfg.Address, cfg.Password, _logger, cancellationToken);
            if (connectedInstance != null)
            {
                if (connectedInstance.Description.Id == serverId)
                {
                    return connectedInstance;
                }

                _logger.IdConflict(serverId, connectedInstance.Description.Id);
            }

            try
            {
                await Task.Delay(ConnectTriesInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Waits 30 seconds before the first check, so monitoring always lasts at least one interval.
    /// Any failed status request or cancellation ends it and the caller unpublishes the server. For
    /// example, a server that goes down 5 seconds after connecting is noticed at the check at 30
    /// seconds, which takes up to 8 more seconds if it times out.
    /// </summary>
    private async Task KeepConnectionLoopAsync(
        ServerContext connectResult, CancellationToken cancellationToken)
    {
        var serverId = connectResult.Description.Id;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(ConnectionChecksInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                await connectResult.Session.Status.GetServerStatusAsync(
                    connectResult.RequestParameters, connectResult.ApiVersion, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.CheckStatusError(serverId, ex.Message);
                break;
            }
        }
    }

    /// <summary>
    /// Uses a new session for every attempt. The steps run in order: server info, id parse, API
    /// version parse, JWT authentication, key request, title cache and repository update, channel
    /// list. Any failure is reported and returns null. Errors before the id is parsed are reported
    /// with oldServerId, which is null when the call comes from TryConnectAsync, and later errors
    /// with the server's own id.
    /// </summary>
    private async Task<ServerContext?> TryConnectInternalAsync(
        AnalyticsServerId? oldServerId, ServerAddress address, string password,
        IConnectToServerReporter reporter, CancellationToken cancellationToken)
    {
        var session = AnalyticServiceHttp.Create();
        var requestParameters = new RequestParameters
        {
            ServerAddress = ToUri(address),
            Timeout = ConnectTimeout,
        };

        ServerInfo serverInfo;
        try
        {
            serverInfo = await session.Server.GetServerInfoAsync(requestParameters, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled(oldServerId);
            return null;
        }
        catch (Exception ex)
        {
            reporter.GetServerInfoError(oldServerId, address, ex.Message);
            return null;
        }

        // An id that cannot be parsed ends the attempt; it is reported under oldServerId together
        // with the raw value.
        if (!AnalyticsServerId.TryCreate(serverInfo.ServerID, out var serverId))
        {
            reporter.GetServerIdInvalidFormat(oldServerId, address, serverInfo.ServerID);
            return null;
        }

        if (!Version.TryParse(serverInfo.ApiVersion, out var apiVersion))
        {
            reporter.GetApiVersionInvalidFormat(oldServerId, address, serverInfo.ApiVersion);
            return null;
        }

        try
        {
            await session.JwtAuthAsync(
                requestParameters.With(p => p.User = new(DefaultLoginName, password)), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled(serverId);
            return null;
        }
        catch (Exception ex)
        {
            reporter.JwtAuthError(serverId, address, ex.Message);
            return null;
        }

        byte[] key;
        try
        {
            key = await session.Access.GetKeyAsync(requestParameters, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled(serverId);
            return null;
        }
        catch (Exception ex)
        {
            reporter.GetKeyError(serverId, address, ex.Message);
            return null;
        }

        // A null or empty key counts as a failure, which keeps every published context's key
        // non-empty.
        if (key == null || key.Length == 0)
        {
            reporter.AuthKeyIsNullError(serverId, address);
            return null;
        }

        // The titles cache and the repository are updated before channels are fetched, so they
        // keep the new name even if the channel step then fails and null is returned.
        _titlesCache.UpdateTitles(serverId, serverInfo.Name);

        using var serverConfigurationReporter =
            _reportersFactory.CreateServerConfigurationReporter(stuff: null, LogLevel.Trace, nameof(TryConnectInternalAsync));
        await ((IServersConfigurationRepository)ServersRepository).TryUpdateLastKnownTitleAsync(
            serverId, serverInfo.Name, serverConfigurationReporter, _lifeTime.Token);

        IReadOnlyList<ChannelInfo> channelsList;
        try
        {
            channelsList = await session.Channels.GetAnalyticsChannelsInfoAsync(requestParameters, cancellationToken);
            // A duplicate channel index makes ToDictionary throw; that is caught below and
            // reported as UpdateTitlesError.
            _titlesCache.UpdateChannelsTitles(
                serverId, channelsList.ToDictionary(c => (uint)c.Index, c => c.Name));
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled(serverId);
            return null;
        }
        catch (Exception ex)
        {
            reporter.UpdateTitlesError(serverId, address, ex.Message);
            return null;
        }

        var serverChannels = new AnalyticsServerInfo(channelsList
            .Select(c => (uint)c.Index).ToList());
        var result = new ServerContext(
            session, apiVersion, requestParameters,
            key, new(serverId, address, serverInfo.Name), serverChannels);

        return result;
    }

    /// <summary>
    /// Starts a loop for the new configuration unless one for that id is already running.
    /// </summary>
    private void ServersRepositoryOnServerAdded(AnalyticsServerId serverId, AnalyticsServerConfiguration cfg)
        => AddServer(cfg);

    /// <summary>
    /// Stops the loop of the old id and starts one with the new configuration. Because the old
    /// entry is removed first, GetOrAdd starts a fresh loop even when the id is the same.
    /// </summary>
    private void ServersRepositoryOnServerUpdated(
        AnalyticsServerId serverId, AnalyticsServerConfiguration oldCfg, AnalyticsServerConfiguration newCfg)
    {
        RemoveServer(oldCfg.ServerId);
        AddServer(newCfg);
    }

    private void ServersRepositoryOnServerRemoved(AnalyticsServerId serverId)
        => RemoveServer(serverId);

    /// <summary>
    /// Only the first add for an id creates a source and starts StartServerLoop with its token; the
    /// task is not awaited. CancellationToken.None makes sure Task.Run schedules the loop whatever
    /// state the source is in.
    /// </summary>
    private void AddServer(
        AnalyticsServerConfiguration cfg, ServerContext? existingConnection = null)
    {
        _cancellations.GetOrAdd(cfg.ServerId, _ =>
        {
            var cts = new CancellationTokenSource();
            Task.Run(() => StartServerLoop(existingConnection, cfg, cts.Token), CancellationToken.None);
            return cts;
        });
    }

    /// <summary>
    /// Does nothing when the id has no running loop.
    /// </summary>
    private void RemoveServer(AnalyticsServerId serverId)
    {
        if (_cancellations.TryRemove(serverId, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    /// <summary>
    /// Ignores the id and always returns true with the current local clock time, whose Kind is
    /// Unspecified.
    /// </summary>
    private bool TryGetServerTime(AnalyticsServerId serverId, out DateTime serverTime)
    {
        serverTime = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified);
        return true;
    }

    /// <summary>
    /// Builds the URI from the address's ToString form.
    /// </summary>
    private static Uri ToUri(ServerAddress address) => new(address.ToString());

    /// <summary>
    /// AddOrUpdate replaces any entry for the id, and then the Add event is raised.
    /// </summary>
    private void OnServerConnected(ServerContext context)
    {
        var id = context.Description.Id;
        _connectedServers.AddOrUpdate(id, context, (_, _) => context);

        var serverIdentity = new AnalyticsServerIdentity(id, context.Description.Address, context.Description.Name);
        var args = new ServersListChangedArgs<ServerIdentity<AnalyticsServerId>>(
            ServersListChangedAction.Add, serverIdentity);
        ServersListChanged?.Invoke(this, args);
    }

    /// <summary>
    /// The Remove event is raised only when an entry was actually removed, so a repeated disconnect
    /// for the same id raises nothing.
    /// </summary>
    private void OnServerDisconnected(AnalyticsServerId id)
    {
        if (_connectedServers.TryRemove(id, out var context))
        {
            var serverIdentity = new AnalyticsServerIdentity(id, context.Description.Address, context.Description.Name);
            var args = new ServersListChangedArgs<ServerIdentity<AnalyticsServerId>>(
                ServersListChangedAction.Remove, serverIdentity);
            ServersListChanged?.Invoke(this, args);
        }
    }

    #endregion
}
