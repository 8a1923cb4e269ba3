/*
 * Turns uplink connections from video servers into logged-in servers and tracks them. A received
 * connection waits in _waitingConnections until TryLoginAsync takes it. A server without
 * configuration becomes an approval request and keeps waiting; a wrong key or signature closes the
 * connection; a wrong password sends it back to wait. A successful login with enough access
 * registers the server with the next order number. Repository events retry logins or drop the
 * server, each registration's disconnect is handled once, and license counts derive from the order
 * numbers.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;
using Guardant;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Cache;
using TelreRex.Enterprise.Services.System;
using TelreRex.Enterprise.Services.Users;
using UplinkConnection = TelreRex.Networking.UplinkConnection<TelreRex.Enterprise.Domain.Shared.VideoServerId>;

namespace TelreRex.Enterprise.Services.Servers;

/// <summary>
/// Видеосерверы, подключившиеся к слушателю: новые ждут подтверждения администратором, к известным сервер предприятия
/// входит с сохранённым паролем; лицензия на каналы распределяется между подключёнными серверами в порядке подключения
/// </summary>
public sealed class ConnectedVideoServersWatcher
    : IConnectedVideoServersWatcher, IUserPermissionsSender<VideoServerId, IServerPermissions>, IHostedService
{
    /// <summary>
    /// Order grows with each login and ranks servers for the license. Disconnected goes from 0 to 1
    /// once, through Interlocked, so a registration is torn down only once.
    /// </summary>
    private sealed record ServerContext(UplinkedServer Server, ServerDescription<VideoServerId> Description, long Order)
    {
        public int Disconnected;
    }

    public event Action<IConnectedServersWatcher<VideoServerId>, ServersListChangedArgs<ServerIdentity<VideoServerId>>>? ServersListChanged;
    public event Action<IConnectedServersWatcher<VideoServerId>, ServerDescription<VideoServerId>>? BeforeDisconnect;
    public event Action<IConnectedVideoServersWatcher, ServersListChangedArgs<VideoServerIdentity>>? RequestListChanged;
    public event Action<int>? LicensedChannelsRemainderChanged;
    public event Action<IConnectedVideoServersWatcher, UplinkedServer>? Connected;

    public IApprovedUsersMap<VideoServerId, IServerPermissions> UsersMap => _usersMap;

    public ITitlesCache<VideoServerId> TitlesCache => _titlesCache;

    public ITimesService<VideoServerId> TimesService => _timesService;

    public bool Disposed { get; private set; }

    private readonly IVideoServersConfigurationRepository _serversRepository;
    private readonly Func<DateTime> _getOwnTime;
    private readonly IReportersFactory _reportersFactory;
    private readonly IVideoServersWatcherLogger _logger;
    private readonly UplinkServersListener _listener;
    private readonly VideoTitlesCache _titlesCache;
    private readonly TimesService<VideoServerId> _timesService;
    private readonly ApprovedUsersMap<VideoServerId, IServerPermissions> _usersMap = new();
    private readonly ErrorsContainer<VideoServerId> _lastErrors = new();
    private readonly ConcurrentDictionary<VideoServerId, ServerContext> _servers = new();
    /// <summary>
    /// Holds at most one connection per server id that has been received but not yet logged in.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, UplinkConnection> _waitingConnections = new();
    /// <summary>
    /// Servers that connected without a configuration, keyed by id, until one is added or the list
    /// is cleared.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, ServerApproveRequest> _requests = new();
    private readonly CancellationTokenSource _lifeTime = new();
    private long _lastOrder;

    public ConnectedVideoServersWatcher(IPEndPoint endpoint, IVideoServersConfigurationRepository serversRepository,
        Func<DateTime> getOwnTime, IReportersFactory reportersFactory)
    {
        _serversRepository = serversRepository;
        _getOwnTime = getOwnTime;
        _reportersFactory = reportersFactory;
        // Errors the logger writes for a server go into _lastErrors, which TryGetLastError reads.
        _logger = reportersFactory.CreateVideoServersWatcherLogger(_lastErrors.GetOrCreateFor);
        _listener = new UplinkServersListener(endpoint, VideoServerId.TryCreate);
        _titlesCache = new VideoTitlesCache(_listener);
        _timesService = new(getOwnTime, TryGetServerTime);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Titles are loaded before listening starts; a null result starts the cache empty.
        using (var reporter = _reportersFactory.CreateRepositoryReporter(stuff: null, LogLevel.Error, nameof(StartAsync)))
            _titlesCache.Start(await _serversRepository.GetAllAsync(reporter, cancellationToken) ?? []);

        _serversRepository.ServerAdded += ServersRepositoryOnServerAdded;
        _serversRepository.ServerUpdated += ServersRepositoryOnServerUpdated;
        _serversRepository.ServerRemoved += ServersRepositoryOnServerRemoved;
        GuardantService.Instance.LicenseMaxNumChangedEvent += OnLicenseMaxNumChanged;
        // Handlers are attached before Start, so no connection is missed.
        _listener.ConnectionReceived += ListenerOnConnectionReceived;
        _listener.AcceptError += ListenerOnAcceptError;
        try
        {
            _listener.Start();
        }
        catch (Exception ex)
        {
            // A listening failure is only logged, so the host keeps running with no incoming
            // servers.
            _logger.StartListeningError(ex);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Disposed = true;
        _serversRepository.ServerAdded -= ServersRepositoryOnServerAdded;
        _serversRepository.ServerUpdated -= ServersRepositoryOnServerUpdated;
        _serversRepository.ServerRemoved -= ServersRepositoryOnServerRemoved;
        GuardantService.Instance.LicenseMaxNumChangedEvent -= OnLicenseMaxNumChanged;
        // Stops background login attempts and their repository calls.
        _lifeTime.Cancel();
        _listener.Dispose();
        _titlesCache.Stop();
        return Task.CompletedTask;
    }

    public bool TryGetServer(VideoServerId serverId, [NotNullWhen(true)] out UplinkedServer? server)
    {
        // Only logged-in servers are found here, not waiting connections.
        server = _servers.TryGetValue(serverId, out var context) ? context.Server : null;
        return server is not null;
    }

    public IReadOnlyList<ServerDescription<VideoServerId>> GetSnapshot()
        => _servers.Values.Select(context => context.Description).ToList();

    public bool TryGetLastError(VideoServerId serverId, [NotNullWhen(true)] out string? error)
        => _lastErrors.TryGetAll(serverId, out error);

    public bool TryGetServerInfo(VideoServerId serverId, [NotNullWhen(true)] out VideoServerInfo serverInfo)
    {
        serverInfo = TryGetServer(serverId, out var server) ? new VideoServerInfo(server.Channels.Count) : null;
        return serverInfo is not null;
    }

    /// <summary>
    /// Oldest request first.
    /// </summary>
    public IReadOnlyList<ServerApproveRequest> GetRequests() => _requests.Values.OrderBy(r => r.Timestamp).ToList();

    public void ClearRequests()
    {
        _requests.Clear();
        RequestListChanged?.Invoke(this, new(ServersListChangedAction.Clear, null));
    }

    public async Task<bool> TrySendApproveUnsafeAsync(VideoServerId inn, string token, UserIdentity userIdentity,
        IServerPermissions permissions, CancellationToken cancellationToken)
    {
        if (!TryGetServer(inn, out var server))
            return false;

        // Errors are not caught here and reach the caller; the users map changes only after the
        // send completes.
        await server.ApproveExternalUserAsync(token, userIdentity.Id.InternalId, userIdentity.UserName.ToString(),
            JsonSerializer.Serialize(ServerPermissions.CreateFrom(permissions)), cancellationToken);
        _usersMap.AddOrUpdate(userIdentity.Id, inn, permissions);
        return true;
    }

    public async Task<bool> TrySendRefuseAsync(VideoServerId inn, string token, UserId userId, UserName userName,
        CancellationToken cancellationToken)
    {
        if (!TryGetServer(inn, out var server))
            return false;

        await server.RefuseExternalUserAsync(token, userId.InternalId, userName.ToString(), cancellationToken);
        return true;
    }

    public async Task SendPermissionsAsync(UserIdentity userIdentity, VideoServerId serverId, IServerPermissions newPermissions,
        CancellationToken cancellationToken)
    {
        if (!TryGetServer(serverId, out var server))
            return;

        // Unlike approval, a failed send is only logged.
        try
        {
            await server.SendExternalUserPermissionsAsync(userIdentity.Id.InternalId, userIdentity.UserName.ToString(),
                JsonSerializer.Serialize(ServerPermissions.CreateFrom(newPermissions)), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.UpgradedPermissionsSendingError(serverId, userIdentity, ex);
        }
    }

    /// <summary>
    /// Каналы всех подключённых серверов
    /// </summary>
    public uint GetNecessaryLicenseCount() => (uint)_servers.Values.Sum(context => context.Server.Channels.Count);

    /// <summary>
    /// Каналы сервера, на которые хватает лицензии после серверов, подключившихся раньше
    /// </summary>
    public bool TryGetLicenseApprovedChannelsCount(VideoServerId serverId, out uint licenseApprovedChannels)
    {
        licenseApprovedChannels = 0;
        if (!_servers.TryGetValue(serverId, out var context))
            return false;

        // Example: a license covers 20 channels, and servers registered in order have 8, 10 and 6
        // channels. The third server has 18 channels before it, so it gets Clamp(2, 0, 6) = 2,
        // while the second gets Clamp(12, 0, 10) = 10. When fewer channels are licensed than those
        // before, the result is 0.
        var channelsBefore = _servers.Values.Where(c => c.Order < context.Order).Sum(c => (long)c.Server.Channels.Count);
        licenseApprovedChannels = (uint)Math.Clamp(GuardantService.Instance.AuthLicensesCachedValue - channelsBefore, 0,
            context.Server.Channels.Count);
        return true;
    }

    /// <summary>
    /// Licensed channels minus all connected channels, negative when short: 20 licensed and 24
    /// connected give -4.
    /// </summary>
    private void OnLicenseMaxNumChanged(Licenses? licenses)
        => LicensedChannelsRemainderChanged?.Invoke((int)GuardantService.Instance.AuthLicensesCachedValue - (int)GetNecessaryLicenseCount());

    private bool TryGetServerTime(VideoServerId serverId, out DateTime serverTime)
    {
        // Answers with own time, and succeeds only while the server is connected.
        serverTime = _getOwnTime();
        return _servers.ContainsKey(serverId);
    }

    private void ListenerOnAcceptError(UplinkServersListener listener, Exception exception) => _logger.AcceptTcpClientError(exception);

    private void ListenerOnConnectionReceived(UplinkServersListener listener, UplinkConnection connection)
    {
        _logger.ConnectionReceived(connection.Inn, connection.RemoteHost, connection.RemotePort, connection.Title);
        _lastErrors.RemoveErrors(connection.Inn);
        // A second connection for a registered server is only logged; it still waits and tries to
        // log in.
        if (_servers.ContainsKey(connection.Inn))
            _logger.ConnectionConflict(connection.Inn, connection.RemoteHost, connection.RemotePort, connection.Title);

        // TryRemove with a pair removes the entry only if it still holds this connection, so
        // closing a replaced connection leaves its successor in place.
        connection.Closed += c => _waitingConnections.TryRemove(new(c.Inn, c));
        // The newest connection for an id wins, and the waiting one it replaces is closed.
        _waitingConnections.AddOrUpdate(connection.Inn, connection, (_, old) =>
        {
            old.Dispose();
            return connection;
        });
        TryLoginInBackground(connection.Inn);
    }

    private void ServersRepositoryOnServerAdded(VideoServerId serverId, VideoServerConfiguration cfg)
    {
        // Adding the configuration settles the server's request, and the connection still waiting
        // is logged in with it.
        if (_requests.TryRemove(serverId, out var request))
            RequestListChanged?.Invoke(this, new(ServersListChangedAction.Remove, new VideoServerIdentity(serverId, request.Title)));
        TryLoginInBackground(serverId);
    }

    /// <summary>
    /// A changed configuration, such as a new password, gives a waiting connection another try.
    /// </summary>
    private void ServersRepositoryOnServerUpdated(VideoServerId serverId, VideoServerConfiguration oldCfg, VideoServerConfiguration newCfg)
        => TryLoginInBackground(serverId);

    private void ServersRepositoryOnServerRemoved(VideoServerId serverId)
    {
        // Removal closes a waiting connection and disconnects a logged-in server, whose disconnect
        // handling then unregisters it.
        if (_waitingConnections.TryRemove(serverId, out var connection))
            connection.Dispose();
        if (TryGetServer(serverId, out var server))
            server.Disconnect();
    }

    /// <summary>
    /// Runs in the background under the lifetime token, so the listener and repository handlers
    /// never wait for a login.
    /// </summary>
    private void TryLoginInBackground(VideoServerId serverId)
        => TaskHelper.SafeRunTask(() => TryLoginAsync(serverId), _lifeTime.Token);

    /// <summary>
    /// Вход на ожидающий сервер с сохранённым паролем; сервер без конфигурации становится запросом на подтверждение,
    /// сервер с неверным паролем ждёт нового пароля
    /// </summary>
    private async Task TryLoginAsync(VideoServerId inn)
    {
        // Taking the connection out means each connection gets only one attempt at a time; a call
        // that finds none does nothing.
        if (!_waitingConnections.TryRemove(inn, out var connection))
            return;

        var (host, port, title) = (connection.RemoteHost, connection.RemotePort, connection.Title);
        VideoServerConfiguration? cfg;
        using (var reporter = _reportersFactory.CreateServerConfigurationReporter(stuff: null, LogLevel.Trace, nameof(TryLoginAsync)))
            cfg = await _serversRepository.TryGetServerConfigurationAsync(inn, reporter, _lifeTime.Token);

        if (cfg is null)
        {
            var request = new ServerApproveRequest(_getOwnTime(), inn, host, title, connection.PublicKey);
            // TryAdd keeps the first request with its timestamp and raises a single Add, even when
            // the server reconnects.
            if (_requests.TryAdd(inn, request))
                RequestListChanged?.Invoke(this, new(ServersListChangedAction.Add, new VideoServerIdentity(inn, title)));
            KeepWaiting(connection);
            return;
        }

        // The offered key must equal the stored one byte for byte before the signature is checked
        // with it.
        if (!connection.PublicKey.AsSpan().SequenceEqual(cfg.PublicKey))
        {
            _logger.InvalidKey(inn, host, port, title);
            connection.Dispose();
            return;
        }

        if (!connection.VerifySignature(cfg.PublicKey))
        {
            _logger.InvalidSignature(inn, host, port, title);
            connection.Dispose();
            return;
        }

        UplinkedServer server;
        try
        {
            server = await connection.LoginAsync(cfg.Password, _lifeTime.Token);
        }
        catch (UnauthorizedAccessException)
        {
            _logger.UnauthorizedAccess(inn, host, port, title);
            // A wrong password is not final: the connection waits again until a configuration
            // update or a newer connection retries.
            KeepWaiting(connection);
            return;
        }
        catch (InvalidDataException ex)
        {
            // Unreadable server data closes the connection.
            _logger.ServerReadPropertiesError(inn, host, port, ex);
            connection.Dispose();
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation on shutdown is not caught and ends the attempt.
            _logger.ConnectError(inn, host, port, title, ex);
            connection.Dispose();
            return;
        }

        var accessLevel = new AccessLevel(server.AccessLevel);
        // A level that compares below AccessLevel.MaxUserLevel makes the server be refused.
        if (accessLevel.CompareTo(AccessLevel.MaxUserLevel) < 0)
        {
            _logger.ServerAccessDenied(inn, host, port, title, accessLevel);
            server.Disconnect();
            return;
        }

        // The order number is taken at login, not when the connection arrived; the first server
        // gets 1.
        OnConnected(new ServerContext(server,
            new ServerDescription<VideoServerId>(inn, new ServerAddress(new UriBuilder("tcp", host).Uri)),
            Interlocked.Increment(ref _lastOrder)));

        // The stored title is updated to the server's current one, after registration.
        if (cfg.LastKnownTitle != server.Title)
        {
            using var reporter = _reportersFactory.CreateServerConfigurationReporter(stuff: null, LogLevel.Trace, nameof(TryLoginAsync));
            await _serversRepository.TryUpdateLastKnownTitleAsync(inn, server.Title, reporter, _lifeTime.Token);
        }
    }

    private void KeepWaiting(UplinkConnection connection)
    {
        // A closed connection, or one whose id already has a newer waiting connection, is closed
        // instead of kept.
        if (connection.IsClosed || !_waitingConnections.TryAdd(connection.Inn, connection))
            connection.Dispose();
    }

    private void OnConnected(ServerContext context)
    {
        var (server, inn) = (context.Server, context.Description.Id);
        // Replaces any earlier registration for the id; that earlier one's later disconnect will
        // not remove this entry.
        _servers[inn] = context;
        _lastErrors.RemoveErrors(inn);
        ServersListChanged?.Invoke(this, new(ServersListChangedAction.Add, new VideoServerIdentity(inn, server.Title)));
        // Handlers such as the components descriptions cache copy the server's data here.
        Connected?.Invoke(this, server);
        OnLicenseMaxNumChanged(null);

        // The handler is attached only after the events above, so a server that already dropped is
        // handled here; the flag makes a second call harmless.
        server.Disconnected += _ => OnDisconnected(context);
        if (!server.IsConnected)
            OnDisconnected(context);
    }

    private void OnDisconnected(ServerContext context)
    {
        if (Interlocked.Exchange(ref context.Disconnected, 1) != 0)
            return;

        var (server, description) = (context.Server, context.Description);
        _logger.ConnectionLost(description.Id, server.RemoteHost, server.RemotePort);
        // The server's last time is cached before the server leaves the list.
        _timesService.CacheServerTime(description.Id, _getOwnTime());
        // Raised while the server is still in _servers, so handlers such as ChannelSettingsWatcher
        // can still read from it.
        BeforeDisconnect?.Invoke(this, description);

        // The pair form removes only this registration, not a newer one for the same id.
        _servers.TryRemove(new(description.Id, context));
        // Approved users of this server are dropped along with it.
        _usersMap.RemoveServer(description.Id);
        ServersListChanged?.Invoke(this, new(ServersListChangedAction.Remove, new VideoServerIdentity(description.Id, server.Title)));
        OnLicenseMaxNumChanged(null);
    }
}
