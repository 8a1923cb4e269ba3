/*
 * Keeps each connected user's per-server permissions current when a role's permissions on a server
 * change. A subclass hooks its change event to RolesRepositoryOnVideoServerPermissionsChanged in
 * StartAsync. The handler finds every user of the role, and for each user already holding
 * permissions in the approved-users map it asks the subclass for a fresh composition, stores it
 * and sends it when it differs. A single cancellation source, cancelled in StopAsync, bounds all
 * handler work still in flight.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Commons;

namespace TelreRex.Enterprise.Services.Users;

public abstract class RolesPermissionsWatcher<TId, TPermissions> : IHostedService where TId : IServerId
{
    /// <summary>
    /// After service shutdown
    /// </summary>
    private readonly CancellationTokenSource _lifeTime = new CancellationTokenSource();

    protected IRolesRepository RolesRepository { get; }
    protected IVideoServersPermissionsService PermissionsRepository { get; }
    /// <summary>
    /// Holds the permissions last sent per user and server; only users with an entry here are ever
    /// refreshed.
    /// </summary>
    private readonly IApprovedUsersMap<TId, TPermissions> _usersMap;
    public IUserPermissionsSender<TId, TPermissions> UserPermissionsSender { get; }
    private readonly IReportersFactory _reportersFactory;

    public abstract Task StartAsync(CancellationToken cancellationToken);

    protected RolesPermissionsWatcher(
        IRolesRepository rolesRepository,
        IVideoServersPermissionsService permissionsRepository,
        IApprovedUsersMap<TId, TPermissions> usersMap,
        IUserPermissionsSender<TId, TPermissions> userPermissionsSender,
        IReportersFactory reportersFactory)
    {
        RolesRepository = rolesRepository;
        PermissionsRepository = permissionsRepository;
        _usersMap = usersMap;
        UserPermissionsSender = userPermissionsSender;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// The lifetime source is cancelled before it is disposed, so running handlers see
    /// cancellation.
    /// </summary>
    public virtual Task StopAsync(CancellationToken cancellationToken)
    {
        _lifeTime.Cancel();
        _lifeTime.Dispose();
        return Task.CompletedTask;
    }

    protected void RolesRepositoryOnVideoServerPermissionsChanged(RoleIdentity roleIdentity, TId serverId, TPermissions newPermissions) =>
        TaskHelper.SafeRunTask(async () =>
        {
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using CancellationTokenSource combined = CancellationTokenSource.CreateLinkedTokenSource(_lifeTime.Token, timeout.Token);
            using ISearchAllUsersForRoleReporter searchReporter = _reportersFactory.CreateSearchAllUsersForRoleReporter(roleIdentity.Id);

            // The 10-second timeout spans the search and every user update together; if the search
            // takes 8 s, the updates share the remaining 2 s.
            IReadOnlyList<UserIdentity> users = await RoleHelper.GetAllUsersForRoleAsync(RolesRepository, roleIdentity.Id, searchReporter, combined.Token);

            // An unsuccessful search stops the run, so no user of the role is updated.
            if (!searchReporter.IsSuccess)
                return;

            foreach (UserIdentity userIdentity in users)
            {
                // Users are updated one after another, each awaited before the next starts.
                await UpdatePermissions(userIdentity, serverId, combined.Token);
            }
        },
            _lifeTime.Token);

    private async Task UpdatePermissions(UserIdentity userIdentity, TId serverId, CancellationToken cancellationToken)
    {
        // Users not yet approved on this server have nothing to refresh and are skipped.
        if (!_usersMap.TryGetPermissions(userIdentity.Id, serverId, out TPermissions previouslySentPermissions))
            return;

        using IServerPermissionsCompositionReporter<TId> reporter = _reportersFactory.CreateServerPermissionsCompositionReporter(serverId);
        TPermissions newPermissions = await TryGetServerPermissionsCompositionAsync(userIdentity.Id, serverId, reporter, cancellationToken);

        // A null composition is ignored, and a value equal to the last one sent causes no send.
        if (newPermissions is not null && !newPermissions.Equals(previouslySentPermissions))
        {
            // The map is updated before sending, so later comparisons use the new value even if
            // the send throws.
            _usersMap.TryUpdate(userIdentity.Id, serverId, newPermissions);
            await UserPermissionsSender.SendPermissionsAsync(userIdentity, serverId, newPermissions, cancellationToken);
        }
    }

    protected abstract Task<TPermissions> TryGetServerPermissionsCompositionAsync(UserId userId, TId serverId,
        IServerPermissionsCompositionReporter<TId> reporter, CancellationToken cancellationToken);
}
