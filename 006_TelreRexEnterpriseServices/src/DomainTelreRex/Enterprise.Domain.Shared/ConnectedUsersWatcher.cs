/*
 * Keeps a live map of which enterprise users and which server-side local users are on which
 * connected video servers, and raises events when either map changes. StartAsync hooks the server
 * connect and disconnect events. Each connected server gets a ServerWatcher that fetches its
 * client list, compares it with the last fetch and hands added and removed entries back to the
 * outer class. Matched external clients update the enterprise map, while local logins and
 * unmatched external clients update the local map, each under its own lock. A per-user connection
 * count, fed by OnUserConnected and OnUserDisconnected, decides which users GetUsersMap reports as
 * approved.
 */
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Messaging;
using System.Collections.Concurrent;
using System.Net;

namespace TelreRex.Enterprise.Services.Users;

public sealed class ConnectedUsersWatcher: IConnectedUsersWatcher, IHostedService
{
    private readonly IReportersFactory _reportersFactory;

    public event Action<IConnectedUsersWatcher>? UsersListChanged;
    public event Action<IConnectedUsersWatcher>? ConnectedServersOnUserChanged;

    private readonly ConcurrentDictionary<VideoServerId, ServerWatcher> _serversWatchers = new();

    /// <summary>
    /// Open connection count per enterprise user; its keys are the approved users that GetUsersMap
    /// reports, and a key is removed as soon as its count reaches zero.
    /// </summary>
    private readonly ConcurrentDictionary<UserId, int> _counters = new();

    private bool ShowLocalUsers { get; }

    /// <summary>
    /// Enterprise user to the servers where a matched external client of that user is present; an
    /// entry is removed when its set empties, so no entry keeps an empty set.
    /// </summary>
    private readonly Dictionary<UserId, HashSet<VideoServerId>> _enterpriseUsers = new();
    private readonly object _enterpriseUsersSyncRoot = new();

    /// <summary>
    /// Keys are UserWithIp&lt;string&gt; for local logins and EnterpriseUserWithIp for unmatched
    /// external clients, compared by record equality; the map is filled only when ShowLocalUsers is
    /// set.
    /// </summary>
    private readonly Dictionary<IUserWithIp, HashSet<VideoServerId>> _localUsers = new();
    private readonly object _localUsersSyncRoot = new();

    private ConnectedVideoServersWatcher ServersWatcher { get; }
    private IApprovedUsersMap<VideoServerId, IServerPermissions> VideoServersMap { get; }
    private IApprovedUsersMap<AnalyticsServerId, AnalyticsServerPermissions> AnalyticsServersMap { get; }
    private IUserIdsMatches IdsMatches { get; }

    public ConnectedUsersWatcher(ConnectedVideoServersWatcher serversWatcher,
        IApprovedUsersMap<VideoServerId, IServerPermissions> videoServersMap,
        IApprovedUsersMap<AnalyticsServerId, AnalyticsServerPermissions> analyticsServersMap,
        IUserIdsMatches idsMatches, bool showLocalUsers,
        IReportersFactory reportersFactory)
    {
        ServersWatcher = serversWatcher;
        VideoServersMap = videoServersMap;
        AnalyticsServersMap = analyticsServersMap;
        IdsMatches = idsMatches;

        ShowLocalUsers = showLocalUsers;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Watchers are not created here but per server, from the Connected event.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        ServersWatcher.Connected += OnServerConnected;
        ServersWatcher.BeforeDisconnect += OnBeforeServerDisconnect;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unhooks before disposing, so later Connected events add no watcher; the two user maps are
    /// left as they are.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        ServersWatcher.Connected -= OnServerConnected;
        ServersWatcher.BeforeDisconnect -= OnBeforeServerDisconnect;
        foreach (ServerWatcher connectedClientsWatcher in _serversWatchers.Values)
            connectedClientsWatcher.Dispose();
        _serversWatchers.Clear();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Cleanup of the watchers happens in StopAsync, not here.
    /// </summary>
    public void Dispose()
    {
    }

    #region IConnectedUsersWatcher

    /// <summary>
    /// Builds a snapshot: each counted user with a copy of their video server list and their
    /// analytics servers, plus the local user list. A counted user with no matched client on any
    /// server gets an empty video list.
    /// </summary>
    public ConnectedUsersInfo GetUsersMap()
    {
        var approvedUsers = _counters.Keys.Select(userId =>
                new ApprovedUserInfo(userId, GetEnterpriseUsersFor(userId),
                    AnalyticsServersMap.GetConnectedServers(userId)))
            .ToList();
        IReadOnlyList<ServerLocalUserInfo> localUsers = GetLocalUsers();

        return new ConnectedUsersInfo(approvedUsers, localUsers);
    }

    /// <summary>
    /// The set is copied inside the lock so callers can enumerate the result while watcher
    /// callbacks keep changing the map.
    /// </summary>
    private IReadOnlyList<VideoServerId> GetEnterpriseUsersFor(UserId userId)
    {
        lock (_enterpriseUsersSyncRoot)
            return !_enterpriseUsers.TryGetValue(userId, out HashSet<VideoServerId>? serverIds)
                ? Array.Empty<VideoServerId>()
                : serverIds.ToList();
    }

    /// <summary>
    /// Only the first connection of a user (count 0 to 1) raises UsersListChanged and makes every
    /// server watcher refetch its clients; further connections only raise the count.
    /// </summary>
    public void OnUserConnected(UserId userId)
    {
        int newCount = _counters.AddOrUpdate(userId, 1, (_, count) => count + 1);
        if (newCount == 1)
        {
            UsersListChanged?.Invoke(this);

            foreach (ServerWatcher sw in _serversWatchers.Values)
                sw.Refresh();
        }
    }

    /// <summary>
    /// An unknown user is added with 0 and handled like a last disconnect. Example: a count of 2
    /// goes to 1 with no event; the next call gives 0, removes the counter, clears the user from
    /// the id matches and both approved maps, then raises UsersListChanged.
    /// </summary>
    public void OnUserDisconnected(UserId userId)
    {
        int newCount = _counters.AddOrUpdate(userId, 0, (_, count) => count - 1);
        if (newCount == 0)
        {
            _counters.TryRemove(userId, out _);
            IdsMatches.OnUserDisconnected(userId);
            VideoServersMap.OnUserDisconnected(userId);
            AnalyticsServersMap.OnUserDisconnected(userId);

            UsersListChanged?.Invoke(this);
        }
    }

    #endregion IConnectedUsersWatcher

    #region Код для обработки серверных событий

    /// <summary>
    /// Watchers are stored under server.Inn; the disconnect handler looks them up by
    /// description.Id. TryAdd keeps whichever watcher was stored first for an id.
    /// </summary>
    private void OnServerConnected(IConnectedVideoServersWatcher sender, UplinkedServer server)
    {
        _serversWatchers.TryAdd(server.Inn, new ServerWatcher(server,
            EnterpriseUsersListChanged, LocalUsersListChanged,
            _reportersFactory));
    }

    /// <summary>
    /// Drops the server's watcher, then removes the server from every user's set in both maps.
    /// Flags are collected so each event is raised at most once and outside the locks. The local
    /// map is touched only with ShowLocalUsers, since only then is it filled.
    /// </summary>
    private void OnBeforeServerDisconnect(IConnectedServersWatcher<VideoServerId> sender,
        ServerDescription<VideoServerId> description)
    {
        VideoServerId serverId = description.Id;
        if (_serversWatchers.TryRemove(serverId, out ServerWatcher? watcher))
            watcher.Dispose();

        bool userListChanged = false;
        bool serverListChanged = false;

        lock (_enterpriseUsersSyncRoot)
            RemoveServerThreadUnsafe(serverId, _enterpriseUsers, ref userListChanged, ref serverListChanged);

        if (ShowLocalUsers)
            lock (_localUsersSyncRoot)
                RemoveServerThreadUnsafe(serverId, _localUsers, ref userListChanged, ref serverListChanged);

        if (userListChanged)
            UsersListChanged?.Invoke(this);

        if (serverListChanged)
            ConnectedServersOnUserChanged?.Invoke(this);
    }

    /// <summary>
    /// The caller must hold the lock guarding users. Example: with A on {S1, S2} and B on {S1},
    /// removing S1 leaves A on {S2} and sets serverListChanged, then drops B entirely and also sets
    /// userListChanged.
    /// </summary>
    private static void RemoveServerThreadUnsafe<TUserId, TServerId>(TServerId serverId,
        Dictionary<TUserId, HashSet<TServerId>> users, ref bool userListChanged, ref bool serverListChanged)
        where TServerId : IServerId
    {
        foreach (KeyValuePair<TUserId, HashSet<TServerId>> pair in users)
        {
            HashSet<TServerId> servers = pair.Value;
            if (!servers.Contains(serverId))
                continue;

            servers.Remove(serverId);
            serverListChanged = true;

            if (servers.Count != 0)
                continue;

            users.Remove(pair.Key);
            userListChanged = true;
        }
    }

    /// <summary>
    /// Each entry becomes its display text plus a copy of its server set; the result is empty when
    /// local users are not shown.
    /// </summary>
    private IReadOnlyList<ServerLocalUserInfo> GetLocalUsers()
    {
        if (!ShowLocalUsers)
            return Array.Empty<ServerLocalUserInfo>();

        lock (_localUsersSyncRoot)
            return _localUsers
                .Select(pair => new ServerLocalUserInfo(
                    pair.Key.GetStringPresentation(),
                    pair.Value.ToList()))
                .ToList();
    }

    #endregion Код для обработки серверных событий

    #region Код для отслеживания пользователей на сервере

    private sealed class ServerWatcher: IDisposable
    {
        /// <summary>
        /// Runs GetConnectedUsers with a four-second TimeSpan; the int argument is always 0 and is
        /// ignored by the target.
        /// </summary>
        private readonly DelayedAsyncAction<int> _getConnectedUsersAction;
        private readonly UplinkedServer _server;
        private readonly Action<VideoServerId, IReadOnlyList<UserWithIp<uint>>, IReadOnlyList<UserWithIp<uint>>>
            _enterpriseUsersListChanged;
        private readonly Action<VideoServerId, IReadOnlyList<UserWithIp<string>>, IReadOnlyList<UserWithIp<string>>>
            _localUsersListChanged;
        private readonly IReportersFactory _reportersFactory;

        /// <summary>
        /// Last successful snapshots that each new fetch is compared against; a failed fetch leaves
        /// them unchanged.
        /// </summary>
        private IReadOnlyList<UserWithIp<uint>> _previousEnterpriseApprovedUserIds = Array.Empty<UserWithIp<uint>>();
        private IReadOnlyList<UserWithIp<string>> _prevLocalUsersNames = Array.Empty<UserWithIp<string>>();

        public ServerWatcher(UplinkedServer server,
            Action<VideoServerId, IReadOnlyList<UserWithIp<uint>>, IReadOnlyList<UserWithIp<uint>>>
                enterpriseUsersListChanged,
            Action<VideoServerId, IReadOnlyList<UserWithIp<string>>, IReadOnlyList<UserWithIp<string>>>
                localUsersListChanged,
            IReportersFactory reportersFactory)
        {
            _server = server;
            _enterpriseUsersListChanged = enterpriseUsersListChanged;
            _localUsersListChanged = localUsersListChanged;
            _reportersFactory = reportersFactory;

            // Created before the LogMessage hook and the first Refresh, because both of them use
            // it.
            _getConnectedUsersAction = new DelayedAsyncAction<int>(GetConnectedUsers, TimeSpan.FromSeconds(4));
            _server.LogMessage += OnLogMessage;

            Refresh();
        }

        public void Dispose()
        {
            _server.LogMessage -= OnLogMessage;
            _getConnectedUsersAction.DisposeAsync();
        }

        public void Refresh()
        {
            _getConnectedUsersAction.Invoke(0);
        }

        /// <summary>
        /// Splits the server's clients into two lists. External clients become (UserID, address)
        /// pairs, and the others are resolved to (login, address). Each list is compared with its
        /// previous snapshot; when they differ, the added and removed entries go to the matching
        /// callback.
        /// </summary>
        private async Task GetConnectedUsers(DelayedAsyncAction<int> _, int __, CancellationToken cancellationToken)
        {
            IReadOnlyList<ConnectedClientInfo> infos;
            try
            {
                // On failure the error is logged for this server and nothing is reported, so the
                // next fetch is compared against the same snapshots.
                infos = await _server.GetConnectedClientsAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                using IConnectedUsersWatcherLogger logger =
                    _reportersFactory.CreateConnectedUsersWatcherLogger(_server.Inn);
                logger.GetConnectedClientsError(ex);
                return;
            }

            List<UserWithIp<uint>> approvedUsers = infos
                .Where(x => x.IsExternal)
                .Select(x => new UserWithIp<uint>((uint)x.UserID, HostIPToAddress(x.HostIP)))
                .ToList();
            // SequenceEqual is order-sensitive, so a mere reordering also enters here, but then
            // both the added and removed lists come out empty.
            if (!approvedUsers.SequenceEqual(_previousEnterpriseApprovedUserIds))
            {
                // Added entries also include every current entry whose Id is among the removed
                // ones. Example: previous {(5, A), (5, B)}, current {(5, B)}: removed is {(5, A)}
                // and the plain difference adds nothing, but (5, B) is added back. The callback
                // then excludes id 5 from its removed ids, so user 5 keeps this server.
                List<UserWithIp<uint>> removedUsers = _previousEnterpriseApprovedUserIds.Except(approvedUsers).ToList();
                _enterpriseUsersListChanged(_server.Inn, approvedUsers.Except(_previousEnterpriseApprovedUserIds)
                        .Concat(approvedUsers.Where(a => removedUsers.Any(r => r.Id == a.Id))).Distinct().ToList(),
                    removedUsers);
                _previousEnterpriseApprovedUserIds = approvedUsers;
            }

            List<UserWithIp<string>> localUserNames = infos
                .Where(x => !x.IsExternal)
                .Select(client =>
                {
                    // Clients whose id is not found among the server's security users are dropped.
                    if (!_server.Security.Users.TryGetUserById(client.UserID, out TelreRexUser? user, out var _))
                        return null;

                    return new UserWithIp<string>(user.Login, HostIPToAddress(client.HostIP));
                })
                .Where(item => item is not null)
                .Cast<UserWithIp<string>>()
                .Distinct()
                .ToList();
            if (!localUserNames.SequenceEqual(_prevLocalUsersNames))
            {
                _localUsersListChanged(_server.Inn, localUserNames.Except(_prevLocalUsersNames).ToList(),
                    _prevLocalUsersNames.Except(localUserNames).ToList());
                _prevLocalUsersNames = localUserNames;
            }
        }

        private void OnLogMessage(object? sender, LogMessage msg)
        {
            // Any login or logout on the server triggers a refetch of its client list.
            if (msg is UserLoginLogMessage or UserLogoutLogMessage)
                Refresh();
        }
        /// <summary>
        /// The value is cast to uint first so a negative int becomes its unsigned value rather than
        /// a negative long, which IPAddress rejects; for example, -1 becomes 4294967295, that is
        /// 255.255.255.255.
        /// </summary>
        internal static IPAddress HostIPToAddress(int ip) => new((uint)ip);
    }

    #endregion Код для отслеживания пользователей на сервере

    #region Вспомогательный код для обработки событий изменения списка пользователей на сервере

    private interface IUserWithIp
    {
        string GetStringPresentation();
    }

    /// <summary>
    /// Record equality compares Id and Address, so one user seen from two addresses counts as two
    /// entries in the diffs and as two keys in the local map.
    /// </summary>
    private sealed record UserWithIp<T>(T Id, IPAddress Address): IUserWithIp
    {
        public string GetStringPresentation() => $"{Id} ({Address})";
    }

    /// <summary>
    /// ServerId is part of equality, so the same unmatched id seen on two servers yields two keys.
    /// The display text shows only a fixed label and the address.
    /// </summary>
    private sealed record EnterpriseUserWithIp(VideoServerId ServerId, uint Id, IPAddress Address): IUserWithIp
    {
        public string GetStringPresentation() => $"Внешний пользователь ({Address})";
    }

    private void LocalUsersListChanged(VideoServerId serverId, IReadOnlyList<UserWithIp<string>> addedNames, IReadOnlyList<UserWithIp<string>> removedNames)
    {
        bool userListChanged = false;
        bool serverListChanged = false;
        ProcessLocalUserListChanging(serverId, addedNames, removedNames,ref userListChanged, ref serverListChanged);

        if (userListChanged)
            UsersListChanged?.Invoke(this);

        if (serverListChanged)
            ConnectedServersOnUserChanged?.Invoke(this);
    }

    /// <summary>
    /// An added key that already exists only gets the server added and sets serverListChanged; a
    /// new key gets a one-server set and sets userListChanged. Removed keys absent from the map are
    /// skipped.
    /// </summary>
    private void ProcessLocalUserListChanging(VideoServerId serverId, IEnumerable<IUserWithIp> addedNames,
        IEnumerable<IUserWithIp> removedNames, ref bool userListChanged, ref bool serverListChanged)
    {
        if (!ShowLocalUsers)
            return;

        lock (_localUsersSyncRoot)
        {
            foreach (IUserWithIp addedName in addedNames)
            {
                if (_localUsers.TryGetValue(addedName, out HashSet<VideoServerId>? servers))
                {
                    serverListChanged = true;
                    servers.Add(serverId);
                    continue;
                }

                _localUsers.TryAdd(addedName, new HashSet<VideoServerId> { serverId });
                userListChanged = true;
            }

            foreach (IUserWithIp removedId in removedNames)
            {
                if (!_localUsers.TryGetValue(removedId, out HashSet<VideoServerId>? servers))
                    continue;

                servers.Remove(serverId);
                serverListChanged = true;
                if (servers.Count != 0)
                    continue;

                _localUsers.Remove(removedId);
                userListChanged = true;
            }
        }
    }

    /// <summary>
    /// Ids without an entry in matches are skipped in both loops. When a user loses their last
    /// server, VideoServersMap.OnUserDisconnected is called while the lock is still held.
    /// </summary>
    private void ProcessEnterpriseUserListChanging(VideoServerId serverId, IEnumerable<uint> addedIds,
        IEnumerable<uint> removedIds, IReadOnlyDictionary<uint, UserId> matches, ref bool userListChanged,
        ref bool serverListChanged)
    {
        lock (_enterpriseUsersSyncRoot)
        {
            foreach (uint addedId in addedIds)
            {
                if (!matches.TryGetValue(addedId, out UserId userId))
                    continue;

                if (_enterpriseUsers.TryGetValue(userId, out HashSet<VideoServerId>? servers))
                {
                    serverListChanged = true;
                    servers.Add(serverId);
                    continue;
                }

                _enterpriseUsers.TryAdd(userId, new HashSet<VideoServerId> { serverId });
                userListChanged = true;
            }

            foreach (uint removedId in removedIds)
            {
                if (!matches.TryGetValue(removedId, out UserId userId))
                    continue;

                if (!_enterpriseUsers.TryGetValue(userId, out HashSet<VideoServerId>? servers))
                    continue;

                servers.Remove(serverId);
                serverListChanged = true;
                if (servers.Count != 0)
                    continue;

                _enterpriseUsers.Remove(userId);
                userListChanged = true;
                VideoServersMap.OnUserDisconnected(userId);
            }
        }
    }

    /// <summary>
    /// If the id matches cannot be obtained, nothing changes for this call. Removed ids skip any id
    /// that is also added, so a user who only changed address keeps the server. Ids without a match
    /// go to the local map as EnterpriseUserWithIp entries.
    /// </summary>
    private void EnterpriseUsersListChanged(VideoServerId serverId, IReadOnlyList<UserWithIp<uint>> addedIds,
        IReadOnlyList<UserWithIp<uint>> removedIds)
    {
        using IServerOperationReporter<VideoServerId> reporter =
            _reportersFactory.CreateServerOperationReporter(serverId, null, operationName: nameof(EnterpriseUsersListChanged));

        if (!IdsMatches.TryGetAllMatches(serverId, reporter,
            out IReadOnlyDictionary<uint, UserId>? matches))
        {
            return;
        }

        bool userListChanged = false;
        bool serverListChanged = false;
        ProcessEnterpriseUserListChanging(serverId, addedIds.Select(item => item.Id),
            removedIds.Select(item => item.Id).Except(addedIds.Select(item => item.Id)), matches,
            ref userListChanged, ref serverListChanged);

        // These sequences are lazy; they are only evaluated inside ProcessLocalUserListChanging,
        // under its lock, and only when ShowLocalUsers is set.
        IEnumerable<EnterpriseUserWithIp> addedLocalNames = addedIds.Select(item =>
        {
            if (matches.TryGetValue(item.Id, out UserId _))
                return null;

            return new EnterpriseUserWithIp(serverId, item.Id, item.Address);
        }).Where(item => item is not null).Cast<EnterpriseUserWithIp>();
        IEnumerable<EnterpriseUserWithIp> removedLocalNames = removedIds.Select(item =>
        {
            if (matches.TryGetValue(item.Id, out UserId _))
                return null;

            return new EnterpriseUserWithIp(serverId, item.Id, item.Address);
        }).Where(item => item is not null).Cast<EnterpriseUserWithIp>();
        ProcessLocalUserListChanging(serverId, addedLocalNames, removedLocalNames, ref userListChanged, ref serverListChanged);

        // Both events are raised after all locks are released, at most once each per call.
        if (userListChanged)
            UsersListChanged?.Invoke(this);

        if (serverListChanged)
            ConnectedServersOnUserChanged?.Invoke(this);
    }

    #endregion Вспомогательный код для обработки событий изменения списка пользователей на сервере
}
