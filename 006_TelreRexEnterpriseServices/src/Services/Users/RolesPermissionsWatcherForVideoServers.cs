/*
 * Binds the role-permission watcher to video servers. It subscribes to and unsubscribes from the
 * repository's video-server change event around the service lifetime. It gets each user's
 * permission composition from the video-server permissions service.
 */
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Users;

public class RolesPermissionsWatcherForVideoServers
    : RolesPermissionsWatcher<VideoServerId, IServerPermissions>
{
    public RolesPermissionsWatcherForVideoServers(
        IRolesRepository rolesRepository,
        IVideoServersPermissionsService permissionsRepository,
        IApprovedUsersMap<VideoServerId, IServerPermissions> usersMap,
        IUserPermissionsSender<VideoServerId, IServerPermissions> userPermissionsSender,
        Domain.Reporters.IReportersFactory reportersFactory) 
        : base(rolesRepository, permissionsRepository, usersMap, userPermissionsSender, reportersFactory)
    {
    }
    /// <summary>
    /// Subscribing is the only start-up work, and no handler runs until a change event fires.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        RolesRepository.VideoServerPermissionsChanged += RolesRepositoryOnVideoServerPermissionsChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribing comes before the base cancellation, so no new handler starts once the lifetime
    /// source is disposed.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        RolesRepository.VideoServerPermissionsChanged -= RolesRepositoryOnVideoServerPermissionsChanged;
        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Passes the call and the caller's reporter straight to the permissions service, and returns
    /// its result.
    /// </summary>
    protected override async Task<IServerPermissions> TryGetServerPermissionsCompositionAsync(UserId userId, VideoServerId serverId,
        IServerPermissionsCompositionReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        return await PermissionsRepository.TryGetServerPermissionsCompositionAsync(userId, serverId, reporter, cancellationToken);
    }
}
