/*
 * Keeps one user's server-sent-event stream up to date with the video and analytics servers,
 * permissions and local security that the user's roles allow. CreateAsync loads the user's role
 * ids before construction. Each change handler first checks the change against those ids, then
 * either sends an event directly or queues it through a per-server delayed action. Server lists
 * are recomputed through the shared SendServerListAsync and sent only when the allowed list
 * differs from the last one sent. Construction marks the user connected, and DisposeAsync reverses
 * that before releasing the queued permission senders.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.Models;



namespace TelreRex.Enterprise.Api.General;

class NotificationsSubscriptionForClient : NotificationsSubscription
{
    /// <summary>
    /// The user's current role ids, read by every filtering handler. UpdateUserRolesList swaps in a
    /// whole new list from a background task. When the role lookup fails the list becomes empty, so
    /// role-based checks then match nothing.
    /// </summary>
    private IReadOnlyList<RoleId> _roleIds;

    private UserId UserId { get; }

    /// <summary>
    /// One delayed sender per server, created on first use by GetOrAdd. Repeated permission changes
    /// for the same server reuse the same DelayedAction, each built with a one-second delay. They
    /// are disposed and cleared in DisposeAsync.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, DelayedAction<ServerPermissionsChangedEventArgs>> _sendNewVideoServerPermissionsAction = new();
    private readonly ConcurrentDictionary<AnalyticsServerId, DelayedAction<AnalyticsServerPermissionsChangedEventArgs>> _sendNewAnalyticsServerPermissionsAction = new();

    /// <summary>
    /// The last list sent under each event name, compared on the next recomputation to skip
    /// duplicates. It starts empty, so a first computation that allows zero servers sends nothing:
    /// SequenceEqual of two empty lists is true.
    /// </summary>
    private IReadOnlyList<ServerDescription<VideoServerId>> _previousVideoServersList = Array.Empty<ServerDescription<VideoServerId>>();
    private IReadOnlyList<ServerDescription<AnalyticsServerId>> _previousAnalyticsServersList = Array.Empty<ServerDescription<AnalyticsServerId>>();


    /// <summary>
    /// Private because the role ids must already be resolved, and that lookup is asynchronous;
    /// CreateAsync is the entry point.
    /// </summary>
    private NotificationsSubscriptionForClient(
        UserId userId,
        IReadOnlyList<RoleId> roleIds,
        IVideoServersConfigurationRepository videoServersRepository,
        IAnalyticsServersConfigurationRepository analyticsServersRepository,
        IVideoServersPermissionsService videoServersPermissionsService,
        IAnalyticsServersPermissionsService analyticsServersPermissionsService,
        IConnectedVideoServersWatcher connectedVideoServers,
        IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
        IConnectedUsersWatcher connectedUsers,
        IUsersRepository usersRepository,
        IRolesRepository rolesRepository,
        ServerSentEventSender sseSender,
        IWebApiReportersFactory reportersFactory,
        CancellationToken cancellationToken) :
        base(
            videoServersRepository,
            analyticsServersRepository,
            videoServersPermissionsService,
            analyticsServersPermissionsService,
            connectedVideoServers,
            connectedAnalyticsServers,
            connectedUsers,
            usersRepository,
            rolesRepository,
            sseSender,
            reportersFactory,
            cancellationToken)
    {
        UserId = userId;
        _roleIds = roleIds;

        // Paired with OnUserDisconnected in DisposeAsync, so the connected-users watcher sees one
        // connect and one disconnect per subscription.
        ConnectedUsers.OnUserConnected(UserId);
    }

    public static async Task<NotificationsSubscription> CreateAsync(
        UserId userId,
        IVideoServersConfigurationRepository videoServersRepository,
        IAnalyticsServersConfigurationRepository analyticsServersRepository,
        IVideoServersPermissionsService videoServersPermissionsService,
        IAnalyticsServersPermissionsService analyticsServersPermissionsService,
        IConnectedVideoServersWatcher connectedVideoServers,
        IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
        IConnectedUsersWatcher connectedUsers,
        IUsersRepository usersRepository,
        IRolesRepository rolesRepository,
        ServerSentEventSender sseSender,
        IWebApiReportersFactory reportersFactory,
        CancellationToken cancellationToken)
    {
        // The role ids are awaited here because a constructor cannot await them.
        IReadOnlyList<RoleId> roleIds = await GetRoleIdsAsync(userId, rolesRepository, reportersFactory, cancellationToken);

        return new NotificationsSubscriptionForClient(
            userId, roleIds,
            videoServersRepository,
            analyticsServersRepository,
            videoServersPermissionsService,
            analyticsServersPermissionsService,
            connectedVideoServers,
            connectedAnalyticsServers,
            connectedUsers,
            usersRepository,
            rolesRepository,
            sseSender,
            reportersFactory,
            cancellationToken);
    }

    /// <summary>
    /// The user is reported disconnected first, then every pending per-server permission sender is
    /// disposed and the maps cleared, and only then is the base subscription released.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        ConnectedUsers.OnUserDisconnected(UserId);

        foreach (DelayedAction<ServerPermissionsChangedEventArgs> action in _sendNewVideoServerPermissionsAction.Values)
            action.Dispose();

        _sendNewVideoServerPermissionsAction.Clear();

        foreach (DelayedAction<AnalyticsServerPermissionsChangedEventArgs> action in _sendNewAnalyticsServerPermissionsAction.Values)
            action.Dispose();

        _sendNewAnalyticsServerPermissionsAction.Clear();

        await base.DisposeAsync();
    }

    /// <summary>
    /// The sender and integer arguments are not used. The video and analytics variants differ only
    /// in watcher, permission service, stored previous list and event name.
    /// </summary>
    protected override Task SendVideoServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
    {
        return SendServerListAsync(
            ConnectedVideoServers, 
            VideoServersPermissionsService,
            () => _previousVideoServersList, 
            value => _previousVideoServersList = value,
            "servers",
            cancellationToken);
    }

    protected override Task SendAnalyticsServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
    {
        return SendServerListAsync(
            ConnectedAnalyticsServers,
            AnalyticsServersPermissionsService,
            () => _previousAnalyticsServersList,
            value => _previousAnalyticsServersList = value,
            "analytics_servers",
            cancellationToken);
    }

    private async Task SendServerListAsync<TServerId>(
        IConnectedServersWatcher<TServerId> serversWatcher,
        IServersPermissionsService<TServerId> permissionsService,
        Func<IReadOnlyList<ServerDescription<TServerId>>> getPreviousServersList,
        Action<IReadOnlyList<ServerDescription<TServerId>>> setPreviousServersList,
        String eventName,
        CancellationToken cancellationToken) where TServerId : IServerId
    {
        // Works on a snapshot of connected servers, so servers connecting during the permission
        // check appear only in a later recomputation.
        IReadOnlyList<ServerDescription<TServerId>> servers = serversWatcher.GetSnapshot();

        using IServersPermissionsOperationReporter<TServerId> serversPermissionsReporter =
            ReportersFactory.CreateServersPermissionsOperationReporter<TServerId>();

        // Asks the permission service which of the snapshot's server ids the current role ids may
        // see.
        IReadOnlyList<TServerId> allowedServersIds = await permissionsService.
            FilterAllowedServersAsync(_roleIds, servers.Select(desc => desc.Id).ToList(),
                serversPermissionsReporter, cancellationToken);

        // Keeps snapshot order and the full descriptions; the membership test is a linear search
        // in the allowed id list for each server.
        List<ServerDescription<TServerId>> allowedServers = servers.Where(server => allowedServersIds.Contains(server.Id)).ToList();

        // Compares in order using the descriptions' equality. Previous [A, B] and now [A, B] sends
        // nothing, while [B, A] counts as a change and is sent.
        if (allowedServers.SequenceEqual(getPreviousServersList()))
            return;

        // The new list is stored before writing, whatever TryWriteObject returns.
        setPreviousServersList(allowedServers);

        SseSender.TryWriteObject(eventName, allowedServers);
    }

    /// <summary>
    /// Runs when the server's delayed action fires, with the arguments supplied to its Invoke.
    /// </summary>
    private void SendNewVideoServerPermissions(DelayedAction<ServerPermissionsChangedEventArgs> sender, ServerPermissionsChangedEventArgs args)
    {
        SseSender.TryWriteObject("permissions", args);
    }

    private void SendNewAnalyticsServerPermissions(DelayedAction<AnalyticsServerPermissionsChangedEventArgs> sender, AnalyticsServerPermissionsChangedEventArgs args)
    {
        SseSender.TryWriteObject("analytics_permissions", args);
    }

    private void SendUserComposedLocalSecurityChanged(TelreRex.Enterprise.SDK.API.UsersApi.UserLocalSecurity args)
    {
        SseSender.TryWriteObject("user_composed_local_security_changed", args);
    }

    /// <summary>
    /// Ignores changes for roles the user lacks. Instead of using the passed permissions, it
    /// recomputes the user's composed permissions for that server, because other roles also
    /// contribute to them. A null composition ends the handler without sending.
    /// </summary>
    protected override async void OnVideoServerPermissionsChanged(RoleIdentity role, VideoServerId serverId, ServerPermissions permissions)
    {
        if (!_roleIds.Contains(role.Id))
            return;

        using IServerPermissionsCompositionReporter<VideoServerId> reporter = ReportersFactory.CreateServerPermissionsCompositionReporter<VideoServerId>(UserId, serverId);

        ServerPermissions? composedPermissions = await VideoServersPermissionsService.TryGetServerPermissionsCompositionAsync(UserId, serverId, reporter, LifeTime.Token);

        if (composedPermissions == null)
            return;

        var args = new ServerPermissionsChangedEventArgs(serverId, composedPermissions);

        DelayedAction<ServerPermissionsChangedEventArgs> sendNewPermissions =
            _sendNewVideoServerPermissionsAction.GetOrAdd(
                serverId, _ => new DelayedAction<ServerPermissionsChangedEventArgs>(SendNewVideoServerPermissions, TimeSpan.FromSeconds(1)));

        // Queues the permissions send on this server's own delayed action.
        sendNewPermissions.Invoke(args);

        // A permission change can add or remove servers from the allowed set, so a list
        // recomputation is requested too; the 0 is ignored by SendVideoServerListAsync.
        SendVideoServerListAction.Invoke(0);
    }

    protected override async void OnAnalyticsServerPermissionsChanged(RoleIdentity role, AnalyticsServerId serverId, AnalyticsServerPermissions permissions)
    {
        if (!_roleIds.Contains(role.Id))
            return;

        using IServerPermissionsOperationReporter<AnalyticsServerId> reporter = ReportersFactory.CreateServerPermissionsOperationReporter<AnalyticsServerId>(UserId, serverId);

        AnalyticsServerPermissions? composedPermissions = await AnalyticsServersPermissionsService.TryGetServerPermissionsCompositionAsync(UserId, serverId, reporter, LifeTime.Token);

        if (composedPermissions == null)
            return;

        // Analytics permissions come back as a nullable value, hence .Value after the null check;
        // the video path passes the object directly.
        var args = new AnalyticsServerPermissionsChangedEventArgs(serverId, composedPermissions.Value);

        DelayedAction<AnalyticsServerPermissionsChangedEventArgs> sendNewPermissions =
            _sendNewAnalyticsServerPermissionsAction.GetOrAdd(
                serverId, _ => new DelayedAction<AnalyticsServerPermissionsChangedEventArgs>(SendNewAnalyticsServerPermissions, TimeSpan.FromSeconds(1)));

        sendNewPermissions.Invoke(args);

        SendAnalyticsServerListAction.Invoke(0);
    }

    /// <summary>
    /// Forwards the removal only when the user's roles allow that server, so users who never saw it
    /// receive no event.
    /// </summary>
    protected override async void OnVideoServerRemoved(VideoServerId serverId)
    {
        using var reporter = ReportersFactory.CreateServerPermissionsOperationReporter<VideoServerId>(serverId);

        bool contains = await ((IServersPermissionsService<VideoServerId>)VideoServersPermissionsService).IsServerAllowedAsync(_roleIds, serverId, reporter, LifeTime.Token);

        if (!contains)
            return;

        SendVideoServerRemoved(serverId);
    }

    protected override async void OnAnalyticsServerRemoved(AnalyticsServerId serverId)
    {
        using var reporter = ReportersFactory.CreateServerPermissionsOperationReporter<AnalyticsServerId>(serverId);

        bool contains = await ((IServersPermissionsService<AnalyticsServerId>)AnalyticsServersPermissionsService).IsServerAllowedAsync(_roleIds, serverId, reporter, LifeTime.Token);

        if (!contains)
            return;

        SendAnalyticsServerRemoved(serverId);
    }

    /// <summary>
    /// Only the removal of this subscription's own user is forwarded.
    /// </summary>
    protected override void OnUserRemoved(UserIdentity user)
    {
        if (user.Id == UserId)
            SendUserRemoved(user);
    }

    /// <summary>
    /// Refreshes the role list when the changed role is one of the user's, has the user as a direct
    /// member, or has a member role the user holds. For example, if the user holds role R and R is
    /// a member of the changed role Q, the third test triggers a refresh.
    /// </summary>
    protected override void OnRoleRelationsChanged(RoleGraphEntry role)
    {
        if (!_roleIds.Contains(role.Description.Identity.Id) &&
            !role.Users.Any(u => u.Id == UserId) &&
            !role.Members.Any(r => _roleIds.Contains(r.Id)))
            return;

        UpdateUserRolesList();
    }

    /// <summary>
    /// A role's security feeds into the user's composed security. The user is reloaded to get their
    /// own local security before composing, and a missing user ends the handler.
    /// </summary>
    protected override async void OnRoleLocalSecurityChanged(RoleLocalSecurity role)
    {
        if (!_roleIds.Contains(role.Identity.Id))
            return;

        using IUserOperationReporter userReporter = ReportersFactory.CreateUserOperationReporter(UserId);

        UserDescription? user = await UsersRepository.TryGetUserByIdAsync(UserId, userReporter, LifeTime.Token);
        if (user == null)
            return;

        await SendComposedLocalSecurity(new UserLocalSecurity(user.UserIdentity, user.Properties.LocalSecurity));
    }

    /// <summary>
    /// Only removal of a role the user currently holds changes the role list.
    /// </summary>
    protected override void OnRoleRemoved(RoleIdentity role)
    {
        if (!_roleIds.Contains(role.Id))
            return;

        UpdateUserRolesList();
    }

    /// <summary>
    /// Role property changes produce no event for this client.
    /// </summary>
    protected override void OnRolePropertiesChanged(RoleDescription role)
    {
    }


    /// <summary>
    /// User property changes produce no event for this client.
    /// </summary>
    protected override void OnUserPropertiesChanged(UserDescription user)
    {
    }


    /// <summary>
    /// Only changes to this user's own local security are composed and sent.
    /// </summary>
    protected override async void OnUserLocalSecurityChanged(UserLocalSecurity userLocalSecurity)
    {
        if (userLocalSecurity.Identity.Id != UserId)
            return;

        await SendComposedLocalSecurity(userLocalSecurity);
    }

    /// <summary>
    /// Errors from the role lookup are collected in the LastErrorContainer; if any occur nothing is
    /// sent, rather than sending a composition built from partial role data.
    /// </summary>
    private async Task SendComposedLocalSecurity(UserLocalSecurity user)
    {
        var errors = new LastErrorContainer();
        using IRolesOperationReporter reporter = ReportersFactory.CreateRolesOperationReporter(errors);

        SubjectLocalSecurity subjectSecurity = await RoleHelper.GetComposedLocalSecurityOrDefaultAsync(
            RolesRepository, _roleIds, reporter, LifeTime.Token);

        if (errors.HasErrors)
            return;

        // The user's own local security is composed onto the result derived from the roles.
        subjectSecurity = SubjectPropertiesHelper.Compose(subjectSecurity, user.LocalSecurity);

        SendUserComposedLocalSecurityChanged(
            new TelreRex.Enterprise.SDK.API.UsersApi.UserLocalSecurity(user.Identity.Id, user.Identity.UserName, Convert(subjectSecurity)));
    }

    /// <summary>
    /// The lookup runs in the background under the lifetime token, so this method returns before
    /// _roleIds changes. Events handled in the meantime are still checked against the old ids.
    /// </summary>
    private void UpdateUserRolesList()
    {
        TaskHelper.SafeRunTask(async () =>
        {
            using ISearchAllRolesForUserReporter rolesSearchReporter = ReportersFactory.CreateSearchAllRolesForUserReporter();

            IReadOnlyList<RoleIdentity>? roles = await RoleHelper.TryGetAllRolesForUserAsync(RolesRepository, UserId, rolesSearchReporter, LifeTime.Token);

            if (roles == null)
            {
                // A failed lookup leaves the user with no role ids rather than stale ones.
                _roleIds = Array.Empty<RoleId>();
                return;
            }

            // Assigned as a new list, so readers holding the previous list are not affected while
            // they iterate.
            _roleIds = roles.Select(r => r.Id).ToList();
        }, LifeTime.Token);
    }
}
