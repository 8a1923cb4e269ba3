/*
 * Contract for storing roles: their names, the roles they belong to, their users, their properties
 * and their permissions on video and analytics servers. Every call takes a reporter that receives
 * the reasons for a failure, and the Try methods return null or false on failure. The events
 * announce changes, so holders of cached state can follow them. UpdateCacheAsync refreshes the
 * repository's cache, and CacheUpdated announces it. RoleHelper walks the role graph through
 * TryGetDirectRolesForUserAsync, TryGetRoleAsync and TryGetRoleFullInfoAsync.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Репозиторий ролей, их связей, свойств и прав на серверы
/// </summary>
public interface IRolesRepository
{
    event Action<RoleIdentity> RoleRemoved;
    event Action<RoleGraphEntry> RoleRelationsChanged;
    event Action<RoleDescription> RolePropertiesChanged;
    event Action<RoleLocalSecurity> RoleLocalSecurityChanged;
    event VideoServerPermissionsChangedHandler VideoServerPermissionsChanged;
    event AnalyticsServerPermissionsChangedHandler AnalyticsServerPermissionsChanged;
    event Action CacheUpdated;

    /// <summary>
    /// A flags value, so several capabilities can be set together; None means none of them.
    /// </summary>
    RolesRepositoryCapabilities Capabilities { get; }

    Task<RoleIdentity?> TryAddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// A null list in RoleRelations leaves that relation unchanged, so passing both lists as null
    /// changes nothing.
    /// </summary>
    Task<bool> TryUpdateRoleRelationsAsync(RoleId id, RoleRelations relations, IRoleOperationReporter reporter, CancellationToken cancellationToken);
    Task<bool> TryUpdateRolePropertiesAsync(RoleId id, RolePropertiesUpdateRequest properties, ICreateOrUpdateRoleReporter reporter,
        CancellationToken cancellationToken);
    Task<bool> TryDeleteRoleAsync(RoleId id, IRoleOperationReporter reporter, CancellationToken cancellationToken);
    Task<IReadOnlyList<RoleDescription>> GetRolesAsync(string? filter, IRolesOperationReporter reporter, CancellationToken cancellationToken);
    Task<RoleDescription?> TryGetRoleAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// The dictionary maps each role id to its role name.
    /// </summary>
    Task<IDictionary<RoleId, string>?> TryGetRolesNamesAsync(IReadOnlyList<RoleId> rolesIds, IRolesOperationReporter reporter,
        CancellationToken cancellationToken);
    /// <summary>
    /// Returns the role together with its users and the roles that are members of it.
    /// GetAllUsersForRoleAsync follows Members from here to collect the users of nested roles.
    /// </summary>
    Task<RoleGraphEntry?> TryGetRoleFullInfoAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// Returns only the roles the user is placed in directly. The roles above them come from each
    /// role's MemberOf list, which RoleHelper follows.
    /// </summary>
    Task<IReadOnlyList<RoleDescription>?> TryGetDirectRolesForUserAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<VideoServerId>?> TryGetVideoServersAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken);
    Task<ServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken);
    /// <summary>
    /// getNewPermissions receives the current permissions, or null when there are none, and returns
    /// the value to store. This lets a change be built from the existing value.
    /// </summary>
    Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        Func<IServerPermissions?, ServerPermissions> getNewPermissions, IServerPermissionsOperationReporter<VideoServerId> reporter,
        CancellationToken cancellationToken);
    Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, VideoServerId serverId, IServerPermissionsOperationReporter<VideoServerId> reporter,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(VideoServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// The analytics server overloads mirror the video server ones, using
    /// AnalyticsServerPermissions in place of ServerPermissions.
    /// </summary>
    Task<IReadOnlyList<AnalyticsServerId>?> TryGetAnalyticsServersAsync(RoleId roleId, IRoleOperationReporter reporter,
        CancellationToken cancellationToken);
    Task<AnalyticsServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken);
    Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        Func<AnalyticsServerPermissions?, AnalyticsServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken);
    Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken);
    Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(AnalyticsServerId serverId, IRepositoryReporter reporter,
        CancellationToken cancellationToken);
    Task UpdateCacheAsync(CancellationToken cancellationToken);
    Task CheckRolesStillExist(IReadOnlyList<RoleIdentity> roles, IRolesOperationReporter reporter, CancellationToken cancellationToken);
}
