/*
 * Pushes administrator-facing notifications onto one server-sent-event stream: video and analytics
 * server lists, pending approval requests, online users, license info, and role, user and
 * permission changes. Watcher events subscribed in the constructor feed either delayed actions or
 * direct send calls, and each path ends in SseSender.TryWriteObject with a fixed event name. The
 * server-list and request senders keep the last list they wrote and skip the write when the new
 * list is equal element by element, so those fields carry state between calls. Instances can only
 * be built through Create, and DisposeAsync detaches the event handlers before disposing the base.
 */
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.UsersConfig.Converters;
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
using TelreRex.Enterprise.SDK.Core;
using TelreRex.Enterprise.SDK.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoServersApi = TelreRex.Enterprise.SDK.API.VideoServersApi;

namespace TelreRex.Enterprise.Api.General;

/// <summary>
/// The server lists come straight from the configuration repositories, and every role, user and
/// permission change is forwarded without checking the role it concerns.
/// </summary>
internal class NotificationsSubscriptionForAdmin : NotificationsSubscription
{
    /// <summary>
    /// Both delayed actions are built in the constructor around their send callbacks and a
    /// TimeSpan; the handlers always pass 0, and the callbacks ignore that int.
    /// </summary>
    private readonly DelayedAction<int>                                   _sendRequestsListAction;
    private readonly DelayedAction<int>                                   _sendConnectedUsersListAction;
    /// <summary>
    /// Supplies a video server's address when the server is absent from the connected snapshot.
    /// </summary>
    private readonly IServerAddressesCache<VideoServerId>                 _videoServerAddressesCache;
    private readonly ILicenseInformer                                     _licenseInformer;
    /// <summary>
    /// These start empty, so the first non-empty result always differs and is sent, while an empty
    /// first result equals them and is skipped.
    /// </summary>
    private          IReadOnlyList<ServerApproveRequest>                  _previousRequestsList            = Array.Empty<ServerApproveRequest>();
    private          IReadOnlyList<ServersListEntry<VideoServerId>>       _previousVideoServersList        = Array.Empty<ServersListEntry<VideoServerId>>();
    private          IReadOnlyList<ServersListEntry<AnalyticsServerId>> _previousAnalyticsServersList = Array.Empty<ServersListEntry<AnalyticsServerId>>();

    private NotificationsSubscriptionForAdmin
    (
        IVideoServersConfigurationRepository     videoServersRepository,
        IAnalyticsServersConfigurationRepository analyticsServersRepository,
        IVideoServersPermissionsService          videoServersPermissionsService,
        IAnalyticsServersPermissionsService      analyticsServersPermissionsService,
        IConnectedVideoServersWatcher               connectedVideoServers,
        IConnectedAnalyticsServersWatcher           connectedAnalyticsServers,
        IConnectedUsersWatcher                      connectedUsers,
        IServerAddressesCache<VideoServerId>     videoServerAddressesCache,
        ILicenseInformer                         licenseInformer,
        IUsersRepository                         usersRepository,
        IRolesRepository                         rolesRepository,
        ServerSentEventSender                    sseSender,
        IWebApiReportersFactory                  reportersFactory,
        CancellationToken                        cancellationToken
    )
        : base
        (
            videoServersRepository, analyticsServersRepository,
            videoServersPermissionsService, analyticsServersPermissionsService,
            connectedVideoServers, connectedAnalyticsServers,
            connectedUsers,
            usersRepository, rolesRepository,
            sseSender,
            reportersFactory, cancellationToken
        )
    {
        _videoServerAddressesCache = videoServerAddressesCache;
        _licenseInformer = licenseInformer;

        // Connected-user changes are given a four-second interval, request changes one second.
        _sendRequestsListAction       = new(SendRequestsList,                    TimeSpan.FromSeconds(1));
        _sendConnectedUsersListAction = new(SendConnectedUsersListChanged, TimeSpan.FromSeconds(4));

        // Both user events share one handler because either one leads to re-sending the whole
        // online users map.
        ConnectedVideoServers.RequestListChanged          += ConnectedVideoServersOnRequestsListChanged;
        ConnectedUsers.UsersListChanged                   += OnConnectedUsersListChanged;
        ConnectedUsers.ConnectedServersOnUserChanged      += OnConnectedUsersListChanged;
        ConnectedVideoServers.LicensedChannelsRemainderChanged += OnLicensedChannelsRemainderChanged;
    }

    /// <summary>
    /// Handlers are removed before the delayed actions are disposed, so events raised afterwards no
    /// longer reach them; base disposal runs last.
    /// </summary>
    public override ValueTask DisposeAsync()
    {
        ConnectedVideoServers.RequestListChanged               -= ConnectedVideoServersOnRequestsListChanged;
        ConnectedUsers.UsersListChanged                        -= OnConnectedUsersListChanged;
        ConnectedUsers.ConnectedServersOnUserChanged           -= OnConnectedUsersListChanged;
        ConnectedVideoServers.LicensedChannelsRemainderChanged -= OnLicensedChannelsRemainderChanged;
        _sendRequestsListAction.Dispose();
        _sendConnectedUsersListAction.Dispose();

        return base.DisposeAsync();
    }

    /// <summary>
    /// Returns the base type; this is the only way to construct the class, since the constructor is
    /// private.
    /// </summary>
    public static NotificationsSubscription Create
    (
        IVideoServersConfigurationRepository     videoServersRepository,
        IAnalyticsServersConfigurationRepository analyticsServersRepository,
        IVideoServersPermissionsService          videoServersPermissionsService,
        IAnalyticsServersPermissionsService      analyticsServersPermissionsService,
        IConnectedVideoServersWatcher               connectedVideoServers,
        IConnectedAnalyticsServersWatcher           connectedAnalyticsServers,
        IConnectedUsersWatcher                      connectedUsers,
        IServerAddressesCache<VideoServerId>     videoServerAddressesCache,
        ILicenseInformer                         licenseInformer,
        IUsersRepository                         usersRepository,
        IRolesRepository                         rolesRepository,
        ServerSentEventSender                    sseSender,
        IWebApiReportersFactory                  reportersFactory,
        CancellationToken                        cancellationToken
    )
    {
        return new NotificationsSubscriptionForAdmin
        (
            videoServersRepository,
            analyticsServersRepository,
            videoServersPermissionsService,
            analyticsServersPermissionsService,
            connectedVideoServers,
            connectedAnalyticsServers,
            connectedUsers,
            videoServerAddressesCache,
            licenseInformer,
            usersRepository,
            rolesRepository,
            sseSender,
            reportersFactory,
            cancellationToken
        );
    }

    /// <summary>
    /// The connected snapshot is taken before the awaited repository read, so connection state is
    /// as of the call's start, not as of when the configuration arrives.
    /// </summary>
    protected override async Task SendVideoServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
    {
        var connectedServers = ConnectedVideoServers.GetSnapshot();

        // The reporter is disposed in the finally block on every exit, including both early
        // returns.
        var reporter = ReportersFactory.CreateRepositoryReporter(null);
        try
        {
            var configured = await VideoServersRepository.GetAllAsync(reporter, cancellationToken);
            // A null result ends the call without sending and leaves _previousVideoServersList as
            // it was.
            if(configured is null)
                return;

            // Each configured identity is paired with its connected entry by ServerId; no match
            // gives a null description, which CreateVideoListEntry reports as not licensed.
            var newList = configured
                .Select
                (
                    NewVideoServersListEntryFunc() 
                )
                .ToList();

            // If list has not been changed, do nothing.
            if (newList.SequenceEqual(_previousVideoServersList))
                return;

            // The stored list is replaced before the write, so the next call compares against this
            // list even if TryWriteObject does not deliver it.
            _previousVideoServersList = newList;
            SseSender.TryWriteObject("servers", newList);

            Func<VideoServerIdentity, VideoServersApi.LicensedServersListEntry> NewVideoServersListEntryFunc()
            {
                // FirstOrDefault scans the snapshot for each configured server, costing configured
                // count times connected count comparisons.
                return identity => 
                    CreateVideoListEntry(
                        identity, 
                        connectedServers.FirstOrDefault(s => s.Id == identity.ServerId));
            }
        }
        finally
        {
            reporter?.Dispose();
        }
    }

    /// <summary>
    /// Same flow as the video list, but entries take their fallback address from the identity and
    /// the event name is analytics_servers.
    /// </summary>
    protected override async Task SendAnalyticsServerListAsync(DelayedAsyncAction<int> sender, int a, CancellationToken cancellationToken)
    {
        var connectedServers = ConnectedAnalyticsServers.GetSnapshot();

        var reporter = ReportersFactory.CreateRepositoryReporter(null);

        try
        {
            // A null result leaves _previousAnalyticsServersList unchanged and sends nothing.
            var configured = await AnalyticsServersRepository.GetAllAsync(reporter, cancellationToken);
            if(configured is null)
                return;

            var newList = configured
                .Select
                (
                    NewAnalyticsServersListEntryFunc() 
                )
                .ToList();

            // If list has not been changed, do nothing.
            if (newList.SequenceEqual(_previousAnalyticsServersList)) return;

            _previousAnalyticsServersList = newList;
            SseSender.TryWriteObject("analytics_servers", newList);
            
            Func<AnalyticsServerIdentity, ServersListEntry<AnalyticsServerId>> NewAnalyticsServersListEntryFunc()
            {
                return identity =>
                    CreateAnalyticsListEntry(
                        identity, 
                        connectedServers.FirstOrDefault(s => s.Id == identity.ServerId));
            }
        }
        finally
        {
            reporter?.Dispose();
        }
    }

    /// <summary>
    /// The event arguments are ignored; the current request list is read again when the delayed
    /// action fires.
    /// </summary>
    private void ConnectedVideoServersOnRequestsListChanged(IConnectedVideoServersWatcher sender, ServersListChangedArgs<VideoServerIdentity> args)
    {
        _sendRequestsListAction.Invoke(0);
    }

    private void SendRequestsList(DelayedAction<int> sender, int a)
    {
        // The current requests are read at send time, so changes raised before the action fires
        // are all reflected in one read.
        var requests = ConnectedVideoServers.GetRequests();

        // If list has not been changed, do nothing.
        if (requests.SequenceEqual(_previousRequestsList)) return;

        // The returned list is kept as is for the next comparison; the client receives a
        // projection with timestamp, id, remote host and title only.
        _previousRequestsList = requests;
        SseSender.TryWriteObject("requests", requests.Select(r => new VideoServersApi.RequestsListEntry(r.Timestamp, r.Id, r.RemoteHost, r.Title)));
    }

    /// <summary>
    /// Serves both UsersListChanged and ConnectedServersOnUserChanged.
    /// </summary>
    private void OnConnectedUsersListChanged(IConnectedUsersWatcher sender)
    {
        _sendConnectedUsersListAction.Invoke(0);
    }

    /// <summary>
    /// Declared async void to fit the DelayedAction callback; the delayed action gets control back
    /// at the first await and does not wait for enrichment to finish.
    /// </summary>
    private async void SendConnectedUsersListChanged(DelayedAction<int> sender, int a)
    {
        // Uses the subscription's LifeTime token, so enrichment stops when the subscription ends.
        var users = await ConnectedUsers.GetUsersMap().TryEnrichOnlineUsersAsync(
            VideoServersRepository, AnalyticsServersRepository, UsersRepository, null, ReportersFactory, LifeTime.Token);
        
        // There is no comparison with a previous map: every non-null enrichment result is written,
        // and a null result sends nothing.
        if (users != null)
        {
            SseSender.TryWriteObject("online_users_changed", users);
        }
    }

    /// <summary>
    /// The role is ignored: the admin stream receives permission changes for every role.
    /// </summary>
    protected override void OnVideoServerPermissionsChanged(RoleIdentity role, VideoServerId serverId, ServerPermissions permissions)
    {
        SendVideoServerPermissionsChanged(new ServerPermissionsChangedEventArgs(serverId, permissions));
    }

    /// <summary>
    /// As for video servers, the role argument is dropped and only server id and permissions are
    /// sent.
    /// </summary>
    protected override void OnAnalyticsServerPermissionsChanged(RoleIdentity role, AnalyticsServerId serverId, AnalyticsServerPermissions permissions)
    {
        SendAnalyticsServerPermissionsChanged(new AnalyticsServerPermissionsChangedEventArgs(serverId, permissions));
    }

    protected override void OnVideoServerRemoved(VideoServerId serverId)
    {
        SendVideoServerRemoved(serverId);
    }

    protected override void OnAnalyticsServerRemoved(AnalyticsServerId serverId)
    {
        SendAnalyticsServerRemoved(serverId);
    }

    protected override void OnUserRemoved(UserIdentity user)
    {
        SendUserRemoved(user);
    }

    protected override void OnRoleRelationsChanged(RoleGraphEntry role)
    {
        // Only the role's identity is sent, not the full graph entry.
        SendRoleRelationsChanged(role.Description.Identity);
    }

    protected override void OnRolePropertiesChanged(RoleDescription role)
    {
        SendRolePropertiesChanged(role);
    }

    protected override void OnRoleLocalSecurityChanged(RoleLocalSecurity role)
    {
        SendRoleLocalSecurityChanged(role);
    }

    protected override void OnRoleRemoved(RoleIdentity role)
    {
        SendRoleRemoved(role);
    }

    protected override void OnUserPropertiesChanged(UserDescription user)
    {
        SendUserProfileChanged(user);
    }

    /// <summary>
    /// The domain security object is converted to the SDK UsersApi shape before it is written.
    /// </summary>
    protected override void OnUserLocalSecurityChanged(Domain.UsersConfig.UserLocalSecurity userLocalSecurity)
    {
        SendUserLocalSecurityChanged(Convert(userLocalSecurity));
    }

    private void SendRoleRelationsChanged(RoleIdentity args)
    {
        SseSender.TryWriteObject("role_relations_changed", args);
    }

    private void SendRolePropertiesChanged(RoleDescription args)
    {
        SseSender.TryWriteObject("role_properties_changed", args);
    }

    private void SendRoleLocalSecurityChanged(RoleLocalSecurity args)
    {
        SseSender.TryWriteObject("role_local_security_changed",
            args);
    }

    private void SendRoleRemoved(RoleIdentity args)
    {
        SseSender.TryWriteObject("role_removed", args);
    }

    private void SendUserLocalSecurityChanged(SDK.API.UsersApi.UserLocalSecurity args)
    {
        SseSender.TryWriteObject("user_local_security_changed", args);
    }

    private void SendVideoServerPermissionsChanged(ServerPermissionsChangedEventArgs args)
    {
        SseSender.TryWriteObject("permissions", args);
    }

    private void SendAnalyticsServerPermissionsChanged(AnalyticsServerPermissionsChangedEventArgs args)
    {
        SseSender.TryWriteObject("analytics_permissions", args);
    }

    /// <summary>
    /// The new count is ignored; full license info is fetched on a background task and sent as
    /// license_info, and any exception, including cancellation, ends the task without sending.
    /// </summary>
    private void OnLicensedChannelsRemainderChanged(int count)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var info = await _licenseInformer.GetLicenseInfoAsync(LifeTime.Token);
                SseSender.TryWriteObject("license_info", StatusController.Convert(info));
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Builds one video list entry. Example: a configured server that is not connected gives desc
    /// null, so the address comes from the cache (null if not cached) and isLicensed is false;
    /// lastError and approvedCount are null unless the watcher reports them for that id.
    /// </summary>
    private VideoServersApi.LicensedServersListEntry CreateVideoListEntry(
        VideoServerIdentity identity, ServerDescription<VideoServerId>? desc)
    {
        var id = identity.ServerId;
        // The connected description's address wins; the cache is consulted only when the server
        // has no description.
        var address = desc?.Address ?? 
                      _videoServerAddressesCache.TryGetAddress(identity.ServerId);
        // The title comes from the identity, never from the connected description.
        var title = identity.LastKnownTitle;
        var isLicensed = desc is not null;
        string? lastError = ConnectedVideoServers.TryGetLastError(
            identity.ServerId, out var ss) 
            ? ss : null;
        uint? approvedCount = 
            ConnectedVideoServers.TryGetLicenseApprovedChannelsCount(
            identity.ServerId, out var count) 
            ? count : null;

        return new VideoServersApi.LicensedServersListEntry(
            id, address, title, isLicensed, lastError, approvedCount);
    }
    
    /// <summary>
    /// Builds one analytics list entry, falling back to the identity's stored address rather than a
    /// cache; unlike video entries it has no approved-channels count.
    /// </summary>
    private ServersListEntry<AnalyticsServerId> CreateAnalyticsListEntry(
        AnalyticsServerIdentity identity, ServerDescription<AnalyticsServerId>? desc)
    {
        ServerAddress? address = desc?.Address ?? identity.Address;
        bool isLicensed = desc is not null;
        string? lastError = ConnectedAnalyticsServers.TryGetLastError(identity.ServerId, out string s) ? s : null;

        return new ServersListEntry<AnalyticsServerId>(identity.ServerId, address, identity.LastKnownTitle, isLicensed, lastError);
    }
}
