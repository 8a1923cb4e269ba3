/*
 * An in-memory role store that builds a fixed two-role graph once in the constructor and never
 * changes it: a root role and a second role that holds the single user taken from
 * DebugUsersRepository. Read methods compare incoming ids against these two entries and report
 * misses through the given reporter. Most write methods report NotImplemented and return false or
 * null, and the events have empty accessors, so subscribers are dropped. Video server lists and
 * permissions come from DebugServersRepository, and any server it returns gets the same all-access
 * permission set under the second role.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Storages;

public class DebugRolesRepository : IRolesRepository
{
    /// <summary>
    /// The two entries point at each other: the root's graph entry lists the second role's
    /// identity, and the second role's description lists the root identity.
    /// </summary>
    private readonly RoleGraphEntry _rootRole;
    private readonly RoleGraphEntry _role;
    /// <summary>
    /// Built once and returned by reference for every matching video-server request, so all callers
    /// receive the same object.
    /// </summary>
    private readonly ServerPermissions _allAccessPermissions;

    /// <summary>
    /// Empty accessors discard subscriptions; because the graph never changes, there is nothing
    /// these events would report.
    /// </summary>
    public event Action<RoleIdentity> RoleRemoved { add { } remove { } }
    public event Action<RoleGraphEntry> RoleRelationsChanged { add { } remove { } }
    public event Action<RoleDescription> RolePropertiesChanged { add { } remove { } }
    public event Action<RoleLocalSecurity> RoleLocalSecurityChanged { add { } remove { } }

    public event VideoServerPermissionsChangedHandler VideoServerPermissionsChanged { add { } remove { } }

    public event AnalyticsServerPermissionsChangedHandler AnalyticsServerPermissionsChanged { add { } remove { } }

    public event Action CacheUpdated { add { } remove { } }

    public RolesRepositoryCapabilities Capabilities { get; } =
        RolesRepositoryCapabilities.None;

    private DebugServersRepository ServersRepository { get; }

    public DebugRolesRepository(DebugUsersRepository usersRepository, DebugServersRepository serversRepository)
    {
        ServersRepository = serversRepository;

        // Fresh Guids are made per instance, so role ids differ between instances and runs;
        // callers must obtain them from GetRolesAsync rather than hard-code them.
        RoleIdentity rootId = new(new RoleId(Guid.NewGuid()), "Root role");
        RoleIdentity roleId = new(new RoleId(Guid.NewGuid()), "Role");
        // One SubjectProperties instance with every local-security flag false is shared by both
        // role descriptions.
        SubjectProperties roleProps = new("", false, new SubjectLocalSecurity(false, false, false, false, false));
        RoleDescription rootDescr = new(rootId, roleProps, Array.Empty<RoleIdentity>());
        _rootRole = new RoleGraphEntry(rootDescr, Array.Empty<UserIdentity>(), new[] { roleId });
        RoleDescription roleDescr = new(roleId, roleProps, new[] { _rootRole.Description.Identity });
        // The second role is the only entry with a user, so TryGetDirectRolesForUserAsync can only
        // succeed for usersRepository.User.
        _role = new RoleGraphEntry(roleDescr, new[] { usersRepository.User.UserIdentity }, Array.Empty<RoleIdentity>());

        // This single Permissions instance is reused as the channel audio permissions and as the
        // first two arguments of ServerPermissions.
        Permissions newPerms = new()
        {
            CanConnect = true,
            CanSetup = true,
            CanPlayArchive = true,
            CanControl = true
        };

        ChannelPermissions chPerms = new()
        {
            CanConnect = true,
            CanSetup = true,
            CanPlayArchive = true,
            CanControl = true,
            AudioPermissions = newPerms
        };

        // Enumerable.Repeat yields the same chPerms reference 128 times, so the list holds 128
        // references to one object and a change to one entry shows in all.
        var channels = Enumerable.Repeat(chPerms, 128).ToList();
        _allAccessPermissions = new(newPerms, newPerms, channels, AccessLevel.MaxUserLevel, 0u);
    }

    public Task<RoleIdentity?> TryAddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter,
        CancellationToken cancellationToken)
    {
        // Each write operation follows the same pattern: report NotImplemented with the method
        // name, then return the failure value without touching the graph.
        reporter.NotImplemented(nameof(TryAddRoleAsync));

        return Task.FromResult<RoleIdentity?>(null);
    }

    public Task<bool> TryUpdateRoleRelationsAsync(RoleId id, RoleRelations relations, IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdateRoleRelationsAsync));

        return Task.FromResult(false);
    }

    public Task<bool> TryUpdateRolePropertiesAsync(RoleId id, RolePropertiesUpdateRequest properties,
        ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryUpdateRolePropertiesAsync));

        return Task.FromResult(false);
    }

    public Task<bool> TryDeleteRoleAsync(RoleId id, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryDeleteRoleAsync));

        return Task.FromResult(false);
    }

    public Task<IReadOnlyList<RoleDescription>?> GetRolesAsync(string? filter, IRolesOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        // The filter is ignored; both descriptions are always returned, root first.
        return Task.FromResult<IReadOnlyList<RoleDescription>?>(new[] { _rootRole.Description, _role.Description });
    }

    public Task<RoleDescription?> TryGetRoleAsync(RoleId roleId, IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        // Root is checked before the second role; any other id reports RoleNotFound without an
        // argument and yields null.
        if (roleId == _rootRole.Description.Identity.Id)
            return Task.FromResult<RoleDescription?>(_rootRole.Description);

        if (roleId == _role.Description.Identity.Id)
            return Task.FromResult<RoleDescription?>(_role.Description);

        reporter.RoleNotFound();

        return Task.FromResult<RoleDescription?>(null);
    }

    public Task<IDictionary<RoleId, string>?> TryGetRolesNamesAsync(IReadOnlyList<RoleId> rolesIds,
        IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        // TryAdd keeps duplicate input ids harmless. For example, [root, root, X] gives one entry
        // for root and one RoleNotFound(X) report. The dictionary is returned even when it is
        // empty.
        Dictionary<RoleId, string> names = new();

        foreach (RoleId id in rolesIds)
        {
            if (id == _rootRole.Description.Identity.Id)
            {
                names.TryAdd(id, _rootRole.Description.Identity.RoleName);
                continue;
            }

            if (id == _role.Description.Identity.Id)
            {
                names.TryAdd(id, _role.Description.Identity.RoleName);
                continue;
            }

            reporter.RoleNotFound(id);
        }

        return Task.FromResult((IDictionary<RoleId, string>?)names);
    }

    public Task<RoleGraphEntry?> TryGetRoleFullInfoAsync(RoleId roleId, IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (roleId == _rootRole.Description.Identity.Id)
            return Task.FromResult<RoleGraphEntry?>(_rootRole);

        if (roleId == _role.Description.Identity.Id)
            return Task.FromResult<RoleGraphEntry?>(_role);

        reporter.RoleNotFound();

        return Task.FromResult<RoleGraphEntry?>(null);
    }

    public Task<IReadOnlyList<RoleDescription>?> TryGetDirectRolesForUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        // Only the second role is searched because the root has no users; an unknown user gets
        // UserNotFound and null rather than an empty list.
        if (_role.Users.Any(u => u.Id == userId))
            return Task.FromResult<IReadOnlyList<RoleDescription>?>(new[] { _role.Description });

        reporter.UserNotFound();

        return Task.FromResult<IReadOnlyList<RoleDescription>?>(null);
    }

    public async Task<IReadOnlyList<VideoServerId>?> TryGetVideoServersAsync(RoleId roleId,
        IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        // Only the second role is linked to servers; the root id reports RoleNotFound here even
        // though GetRolesAsync lists it.
        if (roleId == _role.Description.Identity.Id)
        {
            var servers = await ServersRepository.GetAllAsync(reporter, cancellationToken);

            // A null result from the servers repository passes through as null; otherwise every
            // server id it returns is listed.
            return servers?.Select(s => s.ServerId).ToList();
        }

        reporter.RoleNotFound();

        return null;
    }

    public async Task<ServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        // Unlike the other lookups, a wrong role is reported as DatabaseIntegrityViolated with the
        // text "RoleNotFound", and this includes the root role.
        if (roleId != _role.Description.Identity.Id)
        {
            reporter.DatabaseIntegrityViolated("RoleNotFound");
            return null;
        }

        // The same reporter is passed to GetAllAsync, so failures there are reported by that call.
        var servers = await ServersRepository.GetAllAsync(reporter, cancellationToken);

        // When servers is null, null is returned without a ServerNotFound report.
        if (servers is not null)
        {
            // Membership is the only check; for any listed server, the shared all-access object
            // comes back unchanged.
            if (servers.Any(s => s.ServerId == serverId))
                return _allAccessPermissions;

            reporter.ServerNotFound();
        }

        return null;
    }

    public Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        Func<IServerPermissions, ServerPermissions> getNewPermissions, IServerPermissionsOperationReporter<VideoServerId> reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryAddOrUpdateServerPermissionsAsync));

        return Task.FromResult(false);
    }

    public Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryDeleteServerPermissionsAsync));

        return Task.FromResult(false);
    }

    /// <summary>
    /// The video-server overload returns an empty list with no report, while the analytics overload
    /// below reports NotImplemented before returning the same empty list.
    /// </summary>
    public Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(VideoServerId serverId, IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        return Task.FromResult<IReadOnlyList<RoleId>>(Array.Empty<RoleId>());
    }

    public Task<IReadOnlyList<AnalyticsServerId>?> TryGetAnalyticsServersAsync(RoleId roleId, IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryGetAnalyticsServersAsync));

        return Task.FromResult<IReadOnlyList<AnalyticsServerId>?>(null);
    }

    public Task<AnalyticsServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId, IServerPermissionsOperationReporter<AnalyticsServerId> reporter,
        CancellationToken cancellationToken)
    {
        // The analytics overload reports NotImplemented for any role, while the video overload
        // above resolves real permissions.
        reporter.NotImplemented(nameof(TryGetServerPermissionsAsync));

        return Task.FromResult<AnalyticsServerPermissions?>( null);
    }

    public Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        Func<AnalyticsServerPermissions?, AnalyticsServerPermissions> getNewPermissions, IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryAddOrUpdateServerPermissionsAsync));

        return Task.FromResult(false);
    }

    public Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId, IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(TryDeleteServerPermissionsAsync));

        return Task.FromResult(false);
    }

    public Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(AnalyticsServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented(nameof(RemoveServerForAllRolesAsync));

        return Task.FromResult<IReadOnlyList<RoleId>>(Array.Empty<RoleId>());
    }

    /// <summary>
    /// Nothing is cached, so there is nothing to refresh and the task completes at once.
    /// </summary>
    public Task UpdateCacheAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both roles exist for the instance's whole lifetime, so no check is made and nothing is
    /// reported.
    /// </summary>
    public Task CheckRolesStillExist(IReadOnlyList<RoleIdentity> roles, IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
