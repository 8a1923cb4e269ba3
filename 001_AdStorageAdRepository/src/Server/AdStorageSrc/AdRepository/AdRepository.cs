/*
 * Implements user and role repositories on top of an LDAP directory, with caches in front of the
 * lookups of users, group trees, roles and per-role server permissions. A typical read asks the
 * matching cache first, falls back to the LDAP client, stores any non-null answer and returns it.
 * Most methods turn cancellation and other exceptions into reporter calls, so callers get null,
 * false or an empty value instead of an exception. Writes go to LDAP first, and only on success do
 * they update the cache and raise the change events. UpdateCacheAsync empties every cache so that
 * later reads go back to LDAP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AdStorage.AdRepository.Cache;
using AdStorage.Entities;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.AdRepository;

public partial class AdUsersRepository : IUsersRepository, IRolesRepository, IDisposable
{
    /// <summary>
    /// Raised by CheckConnectedUserStillExist for each connected user whose LDAP lookup comes back
    /// null.
    /// </summary>
    public event Action<UserIdentity> UserRemoved;
    /// <summary>
    /// Raised by CheckRolesStillExist for each role that LDAP no longer returns, and by
    /// Tests_PerformRoleRemoved.
    /// </summary>
    public event Action<RoleIdentity> RoleRemoved;
    /// <summary>
    /// Raised after a successful LDAP write of a role's video server permissions; on deletion the
    /// handler receives an all-empty ServerPermissions value instead of null.
    /// </summary>
    public event VideoServerPermissionsChangedHandler VideoServerPermissionsChanged;
    public event AnalyticsServerPermissionsChangedHandler AnalyticsServerPermissionsChanged;

    /// <summary>
    /// Both accessors discard the handler, so subscribing to this event never produces a
    /// notification, and TryUpdateRoleRelationsAsync only reports NotImplemented.
    /// </summary>
    public event Action<RoleGraphEntry> RoleRelationsChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Raised from TryUpdateRolePropertiesAsync when the cache sets the properties flag or the role
    /// was not cached.
    /// </summary>
    public event Action<RoleDescription> RolePropertiesChanged;
    public event Action<RoleLocalSecurity> RoleLocalSecurityChanged;
    public event Action<UserDescription> UserPropertiesChanged;
    public event Action<UserLocalSecurity> UserLocalSecurityChanged;
    /// <summary>
    /// Raised by UpdateCacheAsync once all four caches have been reset.
    /// </summary>
    public event Action CacheUpdated;

    UserRepositoryCapabilities IUsersRepository.Capabilities => UserRepositoryCapabilities.Full;

    /// <summary>
    /// Role capabilities are limited to GetRoles, although TryUpdateRolePropertiesAsync and the
    /// server permission methods below still write to LDAP.
    /// </summary>
    RolesRepositoryCapabilities IRolesRepository.Capabilities => RolesRepositoryCapabilities.GetRoles;

    private DomainConfiguration Configuration { get; }
    private UserPermissionsReaderWriter LdapClient { get; }
    /// <summary>
    /// Id of the configured root group, resolved once in CreateAsync. It is null when RootGroup is
    /// empty or the lookup found nothing, and it is the default subtree for GetTreeItemAsync and
    /// the search scope of GetUsersByNameAsync.
    /// </summary>
    private readonly UserGroupId? _rootGroupId;

    private ILdapLogger Logger { get; }
    /// <summary>
    /// Each of the caches below holds one kind of data. Read paths check them before LDAP,
    /// successful writes refresh them, and UpdateCacheAsync resets them together.
    /// </summary>
    private VideoServersPermissionsCache VideoServersPermissionsCache { get; }
    private AnalyticsServersPermissionsCache AnalyticsServersPermissionsCache { get; }
    private RolesCache RolesCache { get; }
    private UsersCache UsersCache { get; }

    /// <summary>
    /// Disposes the shared LDAP client first and then each of the four caches.
    /// </summary>
    public void Dispose()
    {
        LdapClient.Dispose();
        VideoServersPermissionsCache.Dispose();
        AnalyticsServersPermissionsCache.Dispose();
        RolesCache.Dispose();
        UsersCache.Dispose();
    }

    /// <summary>
    /// Builds the shared LDAP client from the service configuration and resolves RootGroup by name
    /// before constructing the repository, so the root id stays fixed for the repository's
    /// lifetime. A null or empty RootGroup skips the lookup and leaves the root id null. Exceptions
    /// from the lookup are not caught here and reach the caller.
    /// </summary>
    public static async Task<AdUsersRepository> CreateAsync(DomainConfiguration configuration, TimeSpan cacheRefreshPeriod,
        IUserGroupOperationReporter reporter, ILdapLogger logger, CancellationToken cancellationToken = default)
    {
        var ldapClient = UserPermissionsReaderWriter.Create(configuration, logger);

        UserGroupId? rootGroupId = null;
        if (!string.IsNullOrEmpty(configuration.RootGroup))
        {
            rootGroupId = await ldapClient.GetGroupIdByNameAsync(configuration.RootGroup, reporter, cancellationToken);
        }

        return new AdUsersRepository(ldapClient, rootGroupId, configuration, cacheRefreshPeriod, logger);
    }

    /// <summary>
    /// A null groupId means the root group, and if no root group is configured, null is passed on
    /// to the cache and LDAP unchanged. Failures are reported and yield UserTreeNode.Empty rather
    /// than null.
    /// </summary>
    public async Task<UserTreeNode> GetTreeItemAsync(UserGroupId? groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        groupId ??= _rootGroupId;
        if (UsersCache.TryGetTreeItem(groupId, out var treeItem))
            return treeItem;

        try
        {
            treeItem = await LdapClient.TryGetUsersAsync(null, groupId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        // Only non-null results are cached, so a failed or empty lookup is tried against LDAP
        // again on the next call; the other read methods follow the same rule.
        if (treeItem != null)
            UsersCache.Set(treeItem);
        return treeItem ?? UserTreeNode.Empty;
    }

    /// <summary>
    /// Cache-through lookup by login. On cancel or error the reporter is told, null is returned and
    /// nothing is cached.
    /// </summary>
    public async Task<UserDescription> TryGetUserByNameAsync(UserName login, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (UsersCache.TryGetUserByName(login, out var user))
            return user;

        try
        {
            user = await LdapClient.TryGetUserByNameAsync(login, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        if (user != null)
            UsersCache.Set(user);
        return user;
    }

    /// <summary>
    /// Returns only the identity. A cache hit projects it from the cached description, while an
    /// LDAP hit is returned without being cached, because no full description is loaded here.
    /// </summary>
    public async Task<UserIdentity> TryGetUserIdentityByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (UsersCache.TryGetUserById(userId, out var user))
            return user.UserIdentity;

        try
        {
            return await LdapClient.TryGetUserIdentityById(userId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }
        return null;
    }

    public async Task<UserDescription> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        // Ищем в кеше.
        if (UsersCache.TryGetUserById(userId, out var user))
            return user;

        try
        {
            // The final false is passed to the LDAP client unchanged; CheckConnectedUserStillExist
            // passes true at this position instead.
            user = await LdapClient.TryGetUserByIdAsync(userId, reporter, cancellationToken, false);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }
        
        if (user != null)
            UsersCache.Set(user);
        return user;
    }

    /// <summary>
    /// Finds the properties for an id that may belong to either a user or a role. It checks both
    /// caches, then asks LDAP for a user and then for a role. The wrapper reporter drops not-found
    /// reports, because a miss under one kind is expected when the id is of the other kind. A found
    /// subject is cached under its kind, and null means neither lookup succeeded. Exceptions are
    /// left to TryUpdateInternal, which reports them.
    /// </summary>
    private async Task<SubjectProperties> TryGetSubjectPropertiesAsync(Guid id, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        if (UsersCache.TryGetUserById(new UserId(id), out var user))
            return user.Properties;

        if (RolesCache.TryGetRoleById(new RoleId(id), out var role))
            return role.Properties;

        var reporterWrapper = new ReporterWithoutReactionOnNotFound(reporter);
        user = await LdapClient.TryGetUserByIdAsync(new UserId(id), reporterWrapper, cancellationToken, false);
        if (user != null)
        {
            UsersCache.Set(user);
            return user.Properties;
        }

        role = await LdapClient.GetRoleByIdAsync(new RoleId(id), reporterWrapper, cancellationToken);
        if (role != null)
        {
            RolesCache.SetDescription(new RoleId(id), role);
            return role.Properties;
        }

        return null;
    }

    /// <summary>
    /// Creating users is reported as NotImplemented and yields null, without touching LDAP or the
    /// cache.
    /// </summary>
    public Task<UserDescription> TryAddUserAsync(UserName name, string password, UserGroupId? groupId, string profileName, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult<UserDescription>(null);
    }

    /// <summary>
    /// Writes the changes to LDAP first and returns false if TryUpdateInternal fails, leaving the
    /// cache untouched. Events fire only when the request carries Properties. A login-only request
    /// with null Properties updates LDAP and the cache but raises no event.
    /// UserLocalSecurityChanged carries the full local security of the updated description, not
    /// just the requested delta.
    /// </summary>
    public async Task<bool> TryUpdateUserAsync(UserId userId, UserPropertiesUpdateRequest userProperties, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
        if (!await TryUpdateInternal(userId.InternalId, userProperties.Properties, reporter, cancellationToken))
            return false;

        // The cached description is updated in place when present. On a miss the user is loaded
        // after the write through TryGetUserByIdAsync, which also caches it.
        if (!UsersCache.TryUpdateUserProperties(userId, userProperties, out var userDescription))
            userDescription = await TryGetUserByIdAsync(userId, reporter, cancellationToken);

        if (userDescription != null && userProperties.Properties != null)
        {
            if (userProperties.Login != null ||
                userProperties.Properties.ProfileName != null ||
                userProperties.Properties.UseAuthServer != null)
            {
                UserPropertiesChanged?.Invoke(userDescription);
            }

            if (userProperties.Properties.LocalSecurity != null)
            {
                UserLocalSecurityChanged?.Invoke(new UserLocalSecurity(userDescription.UserIdentity,
                    userDescription.Properties.LocalSecurity));
            }
        }

        return true;
    }

    /// <summary>
    /// Applies each non-null part of the request to the LDAP object with this id and returns true
    /// only if every attempted part succeeded. A null request, or one whose parts are all null,
    /// returns true without touching LDAP. Because &amp;= does not short-circuit, the auth-server
    /// write is still attempted after a failed profile write.
    /// </summary>
    private async Task<bool> TryUpdateInternal(Guid id, SubjectPropertiesUpdateRequest properties,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var result = true;
        if (properties?.ProfileName != null)
            result = LdapClient.TryModifyObjectProfile(id, properties.ProfileName, reporter, cancellationToken);

        if (properties?.UseAuthServer != null)
            result &= LdapClient.TryModifyObjectUseAuthServer(id, properties.UseAuthServer.Value, reporter, cancellationToken);

        if (properties?.LocalSecurity == null)
            return result;

        // Local security is not sent as given. The current properties are read and passed with the
        // request to SubjectPropertiesHelper.With, and that result is what gets written.
        SubjectProperties oldProperties = null;
        try
        {
            oldProperties = await TryGetSubjectPropertiesAsync(id, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        // If the current properties could not be read, the && skips the LDAP write and the whole
        // result becomes false.
        result &= oldProperties != null &&
                  LdapClient.TryModifyObjectLocalSecurity(id,
                      SubjectPropertiesHelper.With(oldProperties.LocalSecurity, properties.LocalSecurity),
                      reporter, cancellationToken);

        return result;
    }

    /// <summary>
    /// Deleting users is reported as NotImplemented and returns false.
    /// </summary>
    public Task<bool> TryDeleteUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// Opens a separate LDAP client bound with the caller's own login and password in place of the
    /// service account. Address, port, root DN and root group are kept from the configuration. The
    /// login succeeds only if that client can read the user by name. The identity is not cached,
    /// and the client is disposed when the try block ends.
    /// </summary>
    public async Task<UserIdentity> TryAuthenticateAsync(UserName login, string password, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        // A login without a domain falls back to the configured domain; a login that carries its
        // own domain keeps it.
        var domain = !string.IsNullOrEmpty(login.Domain) ? login.Domain : Configuration.Domain;
        var tempConfiguration = new DomainConfiguration(Configuration.Address, Configuration.Port,
            login.Name, password, domain, Configuration.RootDistinguishedName, Configuration.RootGroup);

        try
        {
            using var ldapClient = UserPermissionsReaderWriter.Create(tempConfiguration, Logger);
            var user = await ldapClient.TryGetUserByNameAsync(login, reporter, cancellationToken);
            return user?.UserIdentity;
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        return null;
    }

    public async Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        // Поиск по ActiveDirectory всегда осуществляется в полном дереве групп и пользователей
        try
        {
            // The search result is not cached, and on failure an empty sequence is returned rather
            // than null.
            return await LdapClient.GetUsersByNameAsync(filter, _rootGroupId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }
        return Enumerable.Empty<TreeItem<Entity>>();
    }

    /// <summary>
    /// Only resets the caches and loads nothing, so the next read of each kind goes to LDAP. The
    /// work is synchronous and the token is unused.
    /// </summary>
    public Task UpdateCacheAsync(CancellationToken cancellationToken)
    {
        VideoServersPermissionsCache.Reset();
        AnalyticsServersPermissionsCache.Reset();
        RolesCache.Reset();
        UsersCache.Reset();

        CacheUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Group creation, update and deletion below all report NotImplemented and return null or
    /// false.
    /// </summary>
    public Task<UserGroupDescription> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult<UserGroupDescription>(null);
    }

    public Task<bool> TryUpdateUserGroupAsync(UserGroupId groupId, UserGroupProperties properties, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    public Task<bool> TryDeleteUserGroupAsync(UserGroupId groupId, IDeleteUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// Role creation, relation changes and deletion report NotImplemented; only role properties can
    /// be written.
    /// </summary>
    public Task<RoleIdentity> TryAddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult<RoleIdentity>(null);
    }

    public Task<bool> TryUpdateRoleRelationsAsync(RoleId roleId, RoleRelations relations, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// Uses the same write-then-cache order as TryUpdateUserAsync. The cache may set the two ref
    /// flags, and only the events whose flag is set are raised. When the role is not cached, both
    /// flags are forced true and the role is fetched, because there is no cached state to compare
    /// against.
    /// </summary>
    public async Task<bool> TryUpdateRolePropertiesAsync(RoleId roleId, RolePropertiesUpdateRequest properties, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken)
    {
        if (!await TryUpdateInternal(roleId.InternalId, properties.Properties, reporter, cancellationToken))
            return false;

        var localSecurityChanged = false;
        var propertiesChanged = false;
        if (!RolesCache.TryUpdateRoleProperties(roleId, properties,
                ref localSecurityChanged, ref propertiesChanged, out var roleDescription))
        {
            propertiesChanged = true;
            localSecurityChanged = true;
            roleDescription = await TryGetRoleAsync(roleId, reporter, cancellationToken);
        }

        if (roleDescription != null)
        {
            if (localSecurityChanged)
                RoleLocalSecurityChanged?.Invoke(new RoleLocalSecurity(roleDescription.Identity,
                    roleDescription.Properties.LocalSecurity));
            if (propertiesChanged)
                RolePropertiesChanged?.Invoke(roleDescription);
        }

        return true;
    }

    public Task<bool> TryDeleteRoleAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// The full role list is cached as one unit and filtered afterwards, so different filters share
    /// a single cached list. A null or empty filter returns the list as stored. Any other filter
    /// builds a new list by case-insensitive substring match on the role name; for example, "adm"
    /// matches both "Administrators" and "SysAdmins". If loading fails and roles is still null, an
    /// empty array is returned.
    /// </summary>
    public async Task<IReadOnlyList<RoleDescription>> GetRolesAsync(string filter, IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (!RolesCache.TryGet(out var roles))
        {
            try
            {
                var newRoles = await LdapClient.GetRolesAsync(null, reporter, cancellationToken);
                roles = newRoles;
                RolesCache.Set(roles);
            }
            catch (OperationCanceledException)
            {
                reporter.OperationCanceled();
            }
            catch (Exception ex)
            {
                reporter.UnknownError(ex);
            }
        }

        if (roles == null)
            return Array.Empty<RoleDescription>();

        return !string.IsNullOrEmpty(filter)
            ? roles.Where(r => r.Identity.RoleName.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList()
            : roles;
    }

    /// <summary>
    /// Cache-through read of one role description. It is also used by TryUpdateRolePropertiesAsync
    /// and TryGetRolesNamesAsync to fill the cache.
    /// </summary>
    public async Task<RoleDescription> TryGetRoleAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (RolesCache.TryGetRoleById(roleId, out var role))
            return role;

        try
        {
            role = await LdapClient.GetRoleByIdAsync(roleId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }
        if (role != null)
            RolesCache.SetDescription(roleId, role);
        return role;
    }

    /// <summary>
    /// Resolves each id to a name. Cached roles are used directly, and the rest are loaded one at a
    /// time through TryGetRoleAsync with a per-role reporter wrapper. Duplicate ids are harmless
    /// because TryAdd keeps the first entry. An id that cannot be loaded is reported through
    /// RoleNotFound and left out, so the dictionary can hold fewer entries than were requested.
    /// </summary>
    public async Task<IDictionary<RoleId, string>> TryGetRolesNamesAsync(IReadOnlyList<RoleId> rolesIds, IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        var result = new Dictionary<RoleId, string>();
        foreach (var roleId in rolesIds)
        {
            if (RolesCache.TryGetRoleById(roleId, out var role))
            {
                result.TryAdd(roleId, role.Identity.RoleName);
                continue;
            }

            var roleReporter = new RoleOperationReporterWrapper(roleId, reporter);
            role = await TryGetRoleAsync(roleId, roleReporter, cancellationToken);
            if (role != null)
            {
                RolesCache.SetDescription(roleId, role);
                result.TryAdd(roleId, role.Identity.RoleName);
                continue;
            }

            reporter.RoleNotFound(roleId);
        }
        return result;
    }

    /// <summary>
    /// Full role info is cached separately from the plain description, through TryGetFullInfo and
    /// SetFullInfo.
    /// </summary>
    public async Task<RoleGraphEntry> TryGetRoleFullInfoAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (RolesCache.TryGetFullInfo(roleId, out var roleGraph))
            return roleGraph;

        try
        {
            roleGraph = await LdapClient.GetRoleFullInfoAsync(roleId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }
        if (roleGraph != null)
            RolesCache.SetFullInfo(roleId, roleGraph);
        return roleGraph;
    }

    /// <summary>
    /// Direct roles are cached per user id. The result is null after a failed load, and a cached
    /// empty list counts as a hit.
    /// </summary>
    public async Task<IReadOnlyList<RoleDescription>> TryGetDirectRolesForUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (RolesCache.TryGetDirectRoles(userId, out var roles))
            return roles;

        try
        {
            roles = await LdapClient.TryGetDirectRolesForUserAsync(userId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }
        if (roles != null)
            RolesCache.SetUserRoles(userId, roles);
        return roles;
    }

    /// <summary>
    /// Reduces the role's video server permissions to their server ids. The result is null when the
    /// permissions could not be read and an empty array when the role has no entries.
    /// </summary>
    public async Task<IReadOnlyList<VideoServerId>> TryGetVideoServersAsync(
        RoleId roleId,
        IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        var permissions = await TryGetVideoServersPermissionsInternalAsync(roleId, reporter, cancellationToken);
        return permissions?.ServerPermissions.Select(r => r.Id).ToArray();
    }

    public async Task<IReadOnlyList<AnalyticsServerId>> TryGetAnalyticsServersAsync(
        RoleId roleId,
        IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        var permissions = await TryGetAnalyticsServersPermissionsInternalAsync(roleId, reporter, cancellationToken);
        return permissions?.ServerPermissions.Select(r => r.Id).ToArray();
    }

    /// <summary>
    /// A role with no entry for this server is reported as ServerNotFound and gives null. That is
    /// the same return value as a failed read, but with a different report.
    /// </summary>
    public async Task<ServerPermissions> TryGetServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        var permissions = await TryGetVideoServersPermissionsInternalAsync(roleId, reporter, cancellationToken);
        if (permissions == null)
            return null;

        var serverPermissions = permissions.ServerPermissions.FirstOrDefault(r => r.Id == serverId);
        if (serverPermissions == null)
        {
            reporter.ServerNotFound();
            return null;
        }

        return serverPermissions.Convert();
    }

    public async Task<AnalyticsServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var permissions = await TryGetAnalyticsServersPermissionsInternalAsync(roleId, reporter, cancellationToken);
        if (permissions == null)
            return null;

        var serverPermissions = permissions.ServerPermissions.FirstOrDefault(r => r.Id == serverId);
        if (serverPermissions == null)
        {
            reporter.ServerNotFound();
            return null;
        }

        return serverPermissions.Permissions;
    }

    /// <summary>
    /// Read-modify-write of the role's whole video permission list. The callback receives the
    /// current entry converted to ServerPermissions, or null when the server has no entry, and its
    /// result replaces that entry. For example, entries [S1, S2] updated for S1 become [S2, S1'],
    /// because the old entry is removed and the new one appended. The cache and
    /// VideoServerPermissionsChanged are updated only after the LDAP write succeeds.
    /// </summary>
    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        Func<IServerPermissions, ServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        var permissions = await TryGetVideoServersPermissionsInternalAsync(roleId, reporter, cancellationToken);
        if (permissions == null)
            return false;

        var oldPermissions = permissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId)?.Convert();
        var newPermissions = getNewPermissions(oldPermissions);
        // Edits a new list copied from the cached entries, so the cached list itself is not
        // modified here.
        var newItems = new List<VideoServerPermissionsDTO>(permissions.ServerPermissions);
        newItems.RemoveAll(p => p.Id == serverId);
        newItems.Add(VideoServerPermissionsDTO.Convert(newPermissions, serverId));
        // The complete edited list is passed, so entries for other servers are sent back exactly
        // as they were read.
        var result = LdapClient.TryModifyPermissions(roleId.InternalId, newItems, reporter, cancellationToken);
        if (result)
        {
            VideoServersPermissionsCache.Set(roleId,
                new RolePermissionsDTO<VideoServerPermissionsDTO>(permissions.RoleIdentity, newItems));
            VideoServerPermissionsChanged?.Invoke(permissions.RoleIdentity, serverId, newPermissions);
        }

        return result;
    }

    /// <summary>
    /// Analytics version of the method above. Here the callback sees the stored
    /// AnalyticsServerPermissions directly, with no conversion, or null when the server has no
    /// entry.
    /// </summary>
    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        Func<AnalyticsServerPermissions?, AnalyticsServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var permissions = await TryGetAnalyticsServersPermissionsInternalAsync(roleId, reporter, cancellationToken);
        if (permissions == null)
            return false;

        var oldPermissions = permissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId)?.Permissions;
        var newPermissions = getNewPermissions(oldPermissions);
        var newItems = new List<AnalyticsServerPermissionsDTO>(permissions.ServerPermissions);
        newItems.RemoveAll(p => p.Id == serverId);
        newItems.Add(new AnalyticsServerPermissionsDTO(serverId, newPermissions));
        var result = LdapClient.TryModifyPermissions(roleId.InternalId, newItems, reporter, cancellationToken);
        
        if (result)
        {
            AnalyticsServersPermissionsCache.Set(roleId,
                new RolePermissionsDTO<AnalyticsServerPermissionsDTO>(permissions.RoleIdentity, newItems));
            AnalyticsServerPermissionsChanged?.Invoke(permissions.RoleIdentity, serverId, newPermissions);
        }

        return result;
    }

    /// <summary>
    /// A server absent from the role's list is reported as ServerNotFound and returns false without
    /// any write. After a successful write the cache holds the shortened list. Subscribers receive
    /// a ServerPermissions with default permissions, no channels, AccessLevel.ZeroLevel and 0u,
    /// rather than null.
    /// </summary>
    public async Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, VideoServerId serverId, IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        var permissions = await TryGetVideoServersPermissionsInternalAsync(roleId, reporter, cancellationToken);
        if (permissions == null)
            return false;

        if (permissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId) == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        var newPermissions = new List<VideoServerPermissionsDTO>(permissions.ServerPermissions);
        newPermissions.RemoveAll(p => p.Id == serverId);
        var result = LdapClient.TryModifyPermissions(roleId.InternalId, newPermissions, reporter, cancellationToken);
        if (result)
        {
            VideoServersPermissionsCache.Set(roleId, new RolePermissionsDTO<VideoServerPermissionsDTO>(permissions.RoleIdentity, newPermissions));
            VideoServerPermissionsChanged?.Invoke(permissions.RoleIdentity, serverId,
                new ServerPermissions(default(Permissions), default(Permissions), Array.Empty<ChannelPermissions>(), AccessLevel.ZeroLevel, 0u));
        }
        return result;
    }

    /// <summary>
    /// Works like the video deletion above, but subscribers receive
    /// default(AnalyticsServerPermissions) as the new value.
    /// </summary>
    public async Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId, IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var permissions = await TryGetAnalyticsServersPermissionsInternalAsync(roleId, reporter, cancellationToken);
        if (permissions == null)
            return false;

        if (permissions.ServerPermissions.FirstOrDefault(p => p.Id == serverId) == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        var newPermissions = new List<AnalyticsServerPermissionsDTO>(permissions.ServerPermissions);
        newPermissions.RemoveAll(p => p.Id == serverId);
        var result = LdapClient.TryModifyPermissions(roleId.InternalId, newPermissions, reporter, cancellationToken);
        if (result)
        {
            AnalyticsServersPermissionsCache.Set(roleId, new RolePermissionsDTO<AnalyticsServerPermissionsDTO>(permissions.RoleIdentity, newPermissions));
            AnalyticsServerPermissionsChanged?.Invoke(permissions.RoleIdentity, serverId, default(AnalyticsServerPermissions));
        }
        return result;
    }

    /// <summary>
    /// Both overloads route to one generic helper; they differ only in the cache and the LDAP
    /// method they pass.
    /// </summary>
    public Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(VideoServerId serverId,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return RemoveServerForAllRolesAsync(
            serverId,
            VideoServersPermissionsCache,
            LdapClient.RemoveServerForAllRoles,
            reporter,
            cancellationToken);
    }

    public Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(
        AnalyticsServerId serverId,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return RemoveServerForAllRolesAsync(
            serverId,
            AnalyticsServersPermissionsCache,
            LdapClient.RemoveServerForAllRoles,
            reporter,
            cancellationToken);
    }

    /// <summary>
    /// The LDAP call returns the ids of the roles it changed, and only those roles have the server
    /// dropped from their cached lists. On cancel or error the cache is left as it was and an empty
    /// list is returned.
    /// </summary>
    private async Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync<TId, TRolePermissionsDTO>(TId serverId,
        PermissionsCache<TId, TRolePermissionsDTO> cache,
        Func<TId, IRepositoryReporter, CancellationToken, Task<IReadOnlyList<RoleId>>> removeServerForAllRoles,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
        where TId : IServerId
    {
        try
        {
            var removedRoleIds = await removeServerForAllRoles(serverId, reporter, cancellationToken);
            cache.RemoveServerForAllRoles(removedRoleIds, serverId);
            return removedRoleIds;
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        return Array.Empty<RoleId>();
    }

    /// <summary>
    /// These two helpers choose the cache and LDAP reader for one permission kind and delegate to
    /// the shared read below.
    /// </summary>
    private Task<RolePermissionsDTO<VideoServerPermissionsDTO>> TryGetVideoServersPermissionsInternalAsync(RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryGetPermissionsInternalAsync(roleId, VideoServersPermissionsCache, LdapClient.TryGetVideoServersPermissionsAsync, reporter, cancellationToken);
    }

    private Task<RolePermissionsDTO<AnalyticsServerPermissionsDTO>> TryGetAnalyticsServersPermissionsInternalAsync(RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryGetPermissionsInternalAsync(roleId, AnalyticsServersPermissionsCache, LdapClient.TryGetAnalyticsServersPermissionsAsync, reporter, cancellationToken);
    }

    /// <summary>
    /// Shared cache-through read for both permission kinds. The cache miss is treated as absent,
    /// and only a non-null result from LDAP is stored.
    /// </summary>
    private async Task<RolePermissionsDTO<TPermissionsDTO>> TryGetPermissionsInternalAsync<TId, TPermissionsDTO>(RoleId roleId, PermissionsCache<TId, RolePermissionsDTO<TPermissionsDTO>> cache,
        Func<RoleId, IRepositoryReporter, CancellationToken, Task<RolePermissionsDTO<TPermissionsDTO>>> tryGetPermissionsAsync, IRepositoryReporter reporter, CancellationToken cancellationToken)
        where TId : IServerId
        where TPermissionsDTO : IServerPermissionsDTO
    {
        if (cache.TryGet(roleId, out var result))
            return result;

        // Clears whatever the cache's out parameter left behind, so a load that throws returns
        // null.
        result = null;
        try
        {
            result = await tryGetPermissionsAsync(roleId, reporter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        if (result != null)
            cache.Set(roleId, result);
        return result;
    }

    /// <summary>
    /// Checks each connected user directly against LDAP, without consulting the cache first. The
    /// wrapper drops not-found reports, and a null result raises UserRemoved. Exceptions from a
    /// lookup are not caught here, so the first one ends the loop and reaches the caller.
    /// </summary>
    public async Task CheckConnectedUserStillExist(IReadOnlyList<UserId> connectedUsers, IUsersOperationReporter reporter, CancellationToken cancellationToken)
    {
        var reporterWrapper = new ReporterWithoutReactionOnNotFound(reporter);

        foreach (var userId in connectedUsers)
        {
            if (await LdapClient.TryGetUserByIdAsync(userId, reporterWrapper, cancellationToken, true) == null)
            {
                // Если не нашли в кеше ничего, то генерируем пустое имя.
                var userName = UsersCache.TryGetUserById(userId, out var user) ? user.UserIdentity.UserName : UserName.Empty;
                UserRemoved?.Invoke(new UserIdentity(userId, userName));
            }
        }
    }

    /// <summary>
    /// Reads each role straight from LDAP, ignoring the cache, and raises RoleRemoved for every
    /// role that comes back null. Exceptions from a lookup reach the caller and stop the loop.
    /// </summary>
    public async Task CheckRolesStillExist(IReadOnlyList<RoleIdentity> roles, IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        foreach (var role in roles)
        {
            var roleReporter = new RoleOperationReporterWrapper(role.Id, reporter);
            if (await LdapClient.GetRoleByIdAsync(role.Id, roleReporter, cancellationToken) == null)
                RoleRemoved?.Invoke(role);
        }
    }

    /// <summary>
    /// Raises RoleRemoved for the given role without any lookup.
    /// </summary>
    internal void Tests_PerformRoleRemoved(RoleIdentity role)
    {
        RoleRemoved?.Invoke(role);
    }

    /// <summary>
    /// Moving users between groups is reported as NotImplemented and returns false.
    /// </summary>
    public Task<bool> TryMoveUserToGroupAsync(UserId userId, UserGroupId groupId, IMoveUserToGroupReporter reporter, CancellationToken cancellationToken)
    {
        reporter.NotImplemented();
        return Task.FromResult(false);
    }

    /// <summary>
    /// Passes reporter calls to the wrapped IRepositoryReporter, except the not-found callbacks and
    /// the demo-mode, key-mode and encode-method notices, which it drops. It is used where a
    /// missing user or role is an expected answer rather than an error.
    /// </summary>
    private sealed class ReporterWithoutReactionOnNotFound : IUserOperationReporter, IRoleOperationReporter
    {
        private readonly IRepositoryReporter _reporter;

        public ReporterWithoutReactionOnNotFound(IRepositoryReporter reporter)
        {
            _reporter = reporter;
        }

        /// <summary>
        /// Does nothing, so disposing the wrapper leaves the wrapped reporter untouched.
        /// </summary>
        public void Dispose()
        {
        }

        public void ConnectionClosed(Exception ex)
        {
            _reporter.ConnectionClosed(ex);
        }

        public void InsufficientAccessRights(Exception ex)
        {
            _reporter.InsufficientAccessRights(ex);
        }

        public void DatabaseIntegrityViolated(string message)
        {
            _reporter.DatabaseIntegrityViolated(message);
        }

        public void NotImplemented([CallerMemberName] string operationDescription = "")
        {
            _reporter.NotImplemented(operationDescription);
        }

        public void UnsupportedType(Type type)
        {
            _reporter.UnsupportedType(type);
        }

        public void UnsupportedEnumValue(object value)
        {
            _reporter.UnsupportedEnumValue(value);
        }

        public void UnknownError(Exception ex)
        {
            _reporter.UnknownError(ex);
        }

        /// <summary>
        /// The wrapped reporter receives this as UnknownError, with the message placed in a new
        /// Exception.
        /// </summary>
        public void GuardantError(string error)
        {
            _reporter.UnknownError(new Exception(error));
        }

        public void DemoModeDataDetected()
        {
        }

        public void KeyModeDataDetected()
        {
        }

        public void UnknownEncodeMethod(int methodCode)
        {
        }

        /// <summary>
        /// Dropped so that lookups by an id of the other kind, or of a removed user, produce no
        /// not-found report.
        /// </summary>
        public void RoleNotFound()
        {
        }

        public void UserNotFound()
        {
        }

        public void OperationCanceled()
        {
            _reporter.OperationCanceled();
        }
    }
}
