/*
 * Reads and updates users, organizational containers and role groups in an LDAP directory that
 * uses Active Directory attribute names. All requests share one bound LDAP connection secured with
 * StartTLS, and the connection is replaced when it drops. Queries build a filter with
 * FiltersBuilder and stream matches through EnumerateEntries, which runs the synchronous search on
 * a background task and passes mapped entries to an unbounded channel. AttributesReader turns each
 * LdapEntry into a domain object. Writes first locate the target by objectGUID, then replace or
 * delete a single attribute. Searches and writes go through RequestWithExceptionsHandling, which
 * retries once after a reconnect and otherwise reports the error and returns a caller-supplied
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using AdStorage.Entities;
using AdStorage.Tools;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using Novell.Directory.Ldap;

#pragma warning disable CS1998, CA1822
// ReSharper disable MemberCanBeMade.Local
namespace AdStorage.AdRepository;

/// <summary>
/// Owns the shared LdapConnection and the reconnect timer, so Dispose must be called to stop the
/// timer and close the connection. Requests can arrive concurrently, but only the connection swap
/// and the dispose flag are guarded by _syncRoot.
/// </summary>
internal class UserPermissionsReaderWriter : IDisposable
{
    /// <summary>
    /// Multi-valued attributes on a role entry, one per server kind. Each value is one server
    /// permissions DTO serialized to JSON by AttributesReader.SerializePermissions, and the values
    /// are read back by ReadRolePermissions.
    /// </summary>
    private const string VideoServersPermissions = "domPermission";
    private const string AnalyticsServersPermissions = "domAnalyticsPermission";

    private const string ObjectCategory = "objectCategory";
    private const string ObjectClass = "objectclass";
    private const string UserAccountControl = "userAccountControl";
    /// <summary>
    /// Appended directly to the userAccountControl attribute name in BuildActiveUserFilter,
    /// producing an extensible-match attribute description in the search filter.
    /// </summary>
    private const string UserAccountControl_IsActiveMask = ":1.2.840.113556.1.4.803:";

    private const string GroupName = "name";
    private const string AccountName = "sAMAccountName";
    private const string ObjectGuid = "objectGUID";
    private const string MemberOf = "memberOf";
    private const string Member = "member";

    /// <summary>
    /// Custom per-subject attributes. They are read by ReadSubjectProperties, and they are written
    /// by TryModifyObject, where an empty value deletes the attribute.
    /// </summary>
    private const string DomProfile = "domProfile";
    private const string DomAuthServer = "domAuthServer";
    private const string DomUseAuthServer = "domUseAuth";
    private const string DomSubjectProperties = "domSubjectProperties";

    private const string DistinguishedName = "distinguishedName";

    /// <summary>
    /// Interval for checking and restoring connection to LDAP-server
    /// </summary>
    private static readonly TimeSpan ConnectionCheckInterval = TimeSpan.FromMinutes(1.0);
    /// <summary>
    /// Fires CheckAndUpdateConnection on a thread-pool thread, first after one interval and then
    /// every interval, until Dispose releases it.
    /// </summary>
    private readonly Timer _timer;

    /// <summary>
    /// Guards _isDisposed and the swap of LdapConnection, so the timer callback, request retries
    /// and Dispose never replace or close the connection at the same time.
    /// </summary>
    private readonly object _syncRoot = new();
    private bool _isDisposed;

    /// <summary>
    /// Replaced only inside CheckAndUpdateConnection while the lock is held. Request methods read
    /// it without the lock, so a search that already holds the old reference keeps using it until
    /// it finishes or fails.
    /// </summary>
    private LdapConnection LdapConnection { get; set; }
    private DomainConfiguration Configuration { get; }
    private string DomainName => Configuration.Domain;
    private string RootDistinguishedName => Configuration.RootDistinguishedName;
    private ILdapLogger Logger { get; }

    /// <summary>
    /// Private because the connection must already be connected and bound before the instance
    /// exists. Create builds it through CreateConnection.
    /// </summary>
    private UserPermissionsReaderWriter(
        LdapConnection ldapConnection,
        DomainConfiguration configuration,
        ILdapLogger logger)
    {
        Configuration = configuration;
        Logger = logger;
        LdapConnection = ldapConnection;
        _timer = new Timer(_ =>
        {
            CheckAndUpdateConnection();
        }, null, ConnectionCheckInterval, ConnectionCheckInterval);
    }

    /// <summary>
    /// Connects, starts TLS and binds synchronously before returning. A failure in any of these
    /// steps propagates to the caller, and in that case no timer is started.
    /// </summary>
    public static UserPermissionsReaderWriter Create(DomainConfiguration configuration, ILdapLogger reporter)
    {
        return new UserPermissionsReaderWriter(CreateConnection(configuration), configuration, reporter);
    }

    /// <summary>
    /// The flag is set under the lock, so only the first call tears down resources. A timer
    /// callback that runs afterwards sees _isDisposed and returns without reconnecting.
    /// </summary>
    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
        }

        // Disconnect and Dispose run outside the lock. A reconnect that is already in progress
        // inside the lock may therefore finish first, and Dispose then closes the newer
        // connection.
        LdapConnection.Disconnect();
        LdapConnection.Dispose();
        _timer.Dispose();
    }

    /// <summary>
    /// Order matters: TLS is negotiated with StartTls before Bind, so the password is sent over the
    /// encrypted channel. For example, Domain "CORP" with Name "svc" binds as "CORP\svc", and an
    /// empty Domain binds as "svc".
    /// </summary>
    private static LdapConnection CreateConnection(DomainConfiguration configuration)
    {
        var connection = new LdapConnection();
        connection.Connect(configuration.Address, configuration.Port);
        connection.StartTls();

        var login = string.IsNullOrEmpty(configuration.Domain)
            ? configuration.Name
            : configuration.Domain + "\\" + configuration.Name;
        connection.Bind(login, configuration.Password);
        return connection;
    }

    /// <summary>
    /// Returns true when nothing needs doing (already disposed or still connected) or when a fresh
    /// connection was created and swapped in. Returns false only when creating the new connection
    /// failed. RequestWithExceptionsHandling uses a true result to decide whether to retry.
    /// </summary>
    private bool CheckAndUpdateConnection()
    {
        lock (_syncRoot)
        {
            // Holding the lock for the whole reconnect makes concurrent callers wait and then see
            // the new connection as Connected, so only one replacement connection is built.
            if (_isDisposed || LdapConnection.Connected)
                return true;

            LdapConnection newConnection;
            try
            {
                newConnection = CreateConnection(Configuration);
            }
            catch (Exception e)
            {
                Logger.LdapConnectionFailed(e);
                return false; // no need to destroy the old connection if we did not create a new one
            }

            // The new connection is published before the old one is torn down. Requests that start
            // after this point use the new connection, even if closing the old one throws.
            var oldConnection = LdapConnection;
            LdapConnection = newConnection;

            try
            {
                oldConnection.Disconnect();
                oldConnection.Dispose();
            }
            catch (Exception)
            {
                // We will not handle any exceptions when destroying an old broken connection
            }

            return true;
        }
    }

    /// <summary>
    /// Returns the role's identity and its video-server permission list. Returns null when no group
    /// with that objectGUID exists, or when the search failed and yielded nothing.
    /// </summary>
    public Task<RolePermissionsDTO<VideoServerPermissionsDTO>?> TryGetVideoServersPermissionsAsync(
        RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryGetPermissionsAsync(
            roleId,
            AttributesReader.ReadRolePermissionsForVideoServersAttributes,
            AttributesReader.ReadRolePermissionsForVideoServers,
            reporter, cancellationToken);
    }

    public Task<RolePermissionsDTO<AnalyticsServerPermissionsDTO>?> TryGetAnalyticsServersPermissionsAsync(
        RoleId roleId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryGetPermissionsAsync(
            roleId, 
            AttributesReader.ReadRolePermissionsForAnalyticsServersAttributes,
            AttributesReader.ReadRolePermissionsForAnalyticsServers,
            reporter, cancellationToken);
    }

    /// <summary>
    /// Shared lookup for both permission kinds. The attribute list and the reader are passed in as
    /// a pair, so the search fetches exactly what the reader reads. A missing role is reported as
    /// an integrity violation rather than as not found.
    /// </summary>
    private async Task<TRolePermissionsDTO?> TryGetPermissionsAsync<TRolePermissionsDTO>(
        RoleId roleId, 
        string[] attibutes, 
        Func<LdapEntry, TRolePermissionsDTO?> read,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
        where TRolePermissionsDTO : class
    {
        // objectGUID is binary, so the GUID bytes are encoded as an escaped octet string to make
        // them usable in an equality filter.
        var encodedRoleId = roleId.ToByteArray().BuildFilterOctetString();
        var ldapFilter = FiltersBuilder.BuildRolesFilter()
            .And(ObjectGuid, OperatorLdap.Equal, encodedRoleId);

        // Takes the first match only. Because objectGUID is unique, a second match is not
        // expected.
        var role = await EnumerateEntries(
            RootDistinguishedName,
            ldapFilter, attibutes,
            read,
            LdapConnection.ScopeSub,
            reporter, cancellationToken)
            .FirstOrDefaultAsync(cancellationToken);
        
        if (role == null)
        {
            reporter.DatabaseIntegrityViolated($"TryGetPermissionsAsync: Role '{roleId}' not found.");
            return default;
        }

        return role;
    }

    /// <summary>
    /// Lists one level of the tree. It returns the active users directly under the group's DN and
    /// the organizational units or containers directly under it, and never descends further.
    /// Returns null when the request fails.
    /// </summary>
    public Task<UserTreeNode?> TryGetUsersAsync(
        string? filterString, UserGroupId? groupId,
        IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        // The optional filterString matches part of sAMAccountName after filter special characters
        // are escaped. For example, "ann" matches "joanna".
        var userFilter = FiltersBuilder.BuildActiveUserFilter();
        if (!string.IsNullOrEmpty(filterString))
            userFilter.And(AccountName, OperatorLdap.ContainsSubstring, MaskIllegalSymbols(filterString));

        var groupFilter = FiltersBuilder.BuildGroupFilter();

        return RequestWithExceptionsHandling<UserTreeNode>(
            async () =>
            {
                // With a null groupId, or an id that cannot be found, this falls back to the root
                // DN. In those cases the listing shows the top of the tree.
                var group = await GetGroupByIdAsync(groupId, reporter, cancellationToken);
                var users = await EnumerateEntries(group.DistinguishedName,
                        userFilter, AttributesReader.ReadUserDescriptionAttributes,
                        ldapEntry =>
                            AttributesReader.ReadUserDescription(ldapEntry, DomainName), LdapConnection.ScopeOne,
                        reporter, cancellationToken)
                    .ToListAsync(cancellationToken);

                var groups = await EnumerateEntries(
                        group.DistinguishedName,
                        groupFilter, AttributesReader.ReadGroupDescriptionAttributes,
                        AttributesReader.ReadGroupDescription, LdapConnection.ScopeOne,
                        reporter, cancellationToken)
                    .ToListAsync(cancellationToken);

                // The node's own group description is omitted only when no group was requested. A
                // requested group that was not found still yields an entry, with an empty name.
                return new UserTreeNode(
                    groupId == null ? null : new UserGroupDescription(group.Id, group.Name), users,
                    groups.Select(g => new UserGroupDescription(g.Id, g.Name)).ToList());
            },
            () => null,
            reporter, cancellationToken);
    }

    /// <summary>
    /// Resolves a group id to its DN. Unlike the role and user lookups, this filter does not
    /// restrict objectClass, so any object with that GUID matches. When nothing matches,
    /// UserGroupNotFound is reported and the root DN is returned with the requested id and an empty
    /// name.
    /// </summary>
    private async Task<InternalGroupDescription> GetGroupByIdAsync(
        UserGroupId? groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (groupId != null)
        {
            var encodedId = groupId.Value.ToByteArray().BuildFilterOctetString();
            var ldapFilter = new LdapAndFilter()
                .And(ObjectGuid, OperatorLdap.Equal, encodedId);

            var group = await EnumerateEntries(RootDistinguishedName,
                    ldapFilter, AttributesReader.ReadGroupDescriptionAttributes,
                    AttributesReader.ReadGroupDescription, LdapConnection.ScopeSub,
                    reporter, cancellationToken)
                .FirstOrDefaultAsync(cancellationToken);
            if (group == null)
            {
                reporter.UserGroupNotFound();
                return new InternalGroupDescription(groupId.Value, RootDistinguishedName, string.Empty);
            }

            return group;
        }

        // Guid.Empty marks the synthetic root group used when no group id was given.
        return new InternalGroupDescription(new UserGroupId(Guid.Empty), RootDistinguishedName, string.Empty);
    }

    /// <summary>
    /// Finds a group by exact match on the name attribute anywhere under the root. Returns the
    /// first match's objectGUID, or null after reporting UserGroupNotFound.
    /// </summary>
    internal async Task<UserGroupId?> GetGroupIdByNameAsync(
        string groupName, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        var ldapFilter = new LdapAndFilter()
            .And(GroupName, OperatorLdap.Equal, MaskIllegalSymbols(groupName));

        var group = await EnumerateEntries(RootDistinguishedName,
                ldapFilter, AttributesReader.ReadGroupDescriptionAttributes, 
                AttributesReader.ReadGroupDescription, LdapConnection.ScopeSub,
                reporter, cancellationToken)
            .FirstOrDefaultAsync(cancellationToken);
        if (group == null)
        {
            reporter.UserGroupNotFound();
            return null;
        }

        return group.Id;
    }

    /// <summary>
    /// Escapes the characters that have special meaning in an LDAP filter value, so user input
    /// cannot change the filter's structure. For example, "a*(b)" becomes "a\2a\28b\29". Other
    /// characters are copied unchanged.
    /// </summary>
    private static string MaskIllegalSymbols(string s)
    {
        return s.Aggregate(new StringBuilder(), (builder, @char) =>
                @char switch
                {
                    '*' => builder.Append(@"\2a"),
                    '(' => builder.Append(@"\28"),
                    ')' => builder.Append(@"\29"),
                    '\\' => builder.Append(@"\5c"),
                    _ => builder.Append(@char)
                })
            .ToString();
    }

    /// <summary>
    /// Checks the domain part of the name first. A mismatching domain is reported as user not found
    /// without querying the server. Only active users match, compared exactly on sAMAccountName.
    /// </summary>
    public async Task<UserDescription?> TryGetUserByNameAsync(UserName userName, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (!CheckDomain(userName.Domain))
        {
            reporter.UserNotFound();
            return null;
        }

        var ldapFilter = FiltersBuilder.BuildActiveUserFilter()
            .And(AccountName, OperatorLdap.Equal, MaskIllegalSymbols(userName.Name));

        var user = await EnumerateEntries(RootDistinguishedName,
                ldapFilter, AttributesReader.ReadUserDescriptionAttributes, 
                ldapEntry => AttributesReader.ReadUserDescription(ldapEntry, DomainName), LdapConnection.ScopeSub,
                reporter, cancellationToken)
            .FirstOrDefaultAsync(cancellationToken);
        if (user == null)
            reporter.UserNotFound();

        return user;
    }

    /// <summary>
    /// Uses the active-and-inactive filter, so disabled accounts can still be resolved to an
    /// identity by id.
    /// </summary>
    public async Task<UserIdentity?> TryGetUserIdentityById(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        var encodedId = userId.ToByteArray().BuildFilterOctetString();
        var ldapFilter = FiltersBuilder.BuildActiveAndInactiveUserFilter()
            .And(ObjectGuid, OperatorLdap.Equal, encodedId);

        var identity = await EnumerateEntries(RootDistinguishedName,
                ldapFilter, AttributesReader.ReadUserIdentityAttributes,
                ldapEntry => AttributesReader.ReadUserIdentity(ldapEntry, DomainName), LdapConnection.ScopeSub,
                reporter, cancellationToken)
            .FirstOrDefaultAsync(cancellationToken);
        if (identity == null)
            reporter.UserNotFound();

        return identity;
    }

    /// <summary>
    /// Looks up a user by objectGUID. Inactive users are included unless onlyActive is true.
    /// </summary>
    public async Task<UserDescription?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken, bool onlyActive = false)
    {
        var encodedId = userId.ToByteArray().BuildFilterOctetString();
        var ldapFilter =
            (onlyActive ? FiltersBuilder.BuildActiveUserFilter() : FiltersBuilder.BuildActiveAndInactiveUserFilter())
            .And(ObjectGuid, OperatorLdap.Equal, encodedId);

        var user = await EnumerateEntries(RootDistinguishedName,
                ldapFilter, AttributesReader.ReadUserDescriptionAttributes,
                ldapEntry => AttributesReader.ReadUserDescription(ldapEntry, DomainName), LdapConnection.ScopeSub,
                reporter, cancellationToken)
            .FirstOrDefaultAsync(cancellationToken);
        if (user == null)
            reporter.UserNotFound();

        return user;
    }

    /// <summary>
    /// Passes when either side has no domain, or when both match case-insensitively. For example,
    /// "corp" against a configured "CORP" passes, and "other" fails.
    /// </summary>
    private bool CheckDomain(string? domain)
    {
        return string.IsNullOrEmpty(domain)
               || string.IsNullOrEmpty(DomainName)
               || domain.ToUpperInvariant() == Configuration.Domain.ToUpperInvariant();
    }

    /// <summary>
    /// Runs a synchronous search that requests only the DN and returns the first entry's DN,
    /// skipping referrals. This method does not handle exceptions itself, so callers call it inside
    /// RequestWithExceptionsHandling.
    /// </summary>
    private string? GetDistinguishedName(LdapFilter filter)
    {
        var all = LdapConnection.Search(
            RootDistinguishedName,
            LdapConnection.ScopeSub,
            filter.ToString(),
            new[] { DistinguishedName },
            false);

        return SafeEnumerable(all)
            .Select(entry => entry.Dn)
            .FirstOrDefault();
    }

    /// <summary>
    /// Overwrites the role's whole video-server permission attribute with the given list. An empty
    /// list removes the attribute.
    /// </summary>
    public bool TryModifyPermissions(
        Guid objectId, IReadOnlyList<VideoServerPermissionsDTO> serverPermissions, 
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryModifyPermissions(objectId, serverPermissions, VideoServersPermissions, reporter, cancellationToken);
    }

    public bool TryModifyPermissions(
        Guid objectId, IReadOnlyList<AnalyticsServerPermissionsDTO> serverPermissions, 
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryModifyPermissions(
            objectId, serverPermissions, AnalyticsServersPermissions, reporter, cancellationToken);
    }

    /// <summary>
    /// Each DTO becomes one JSON value of a multi-valued attribute. The result is true when the
    /// object was found and modified and false when no object has that GUID. If the request fails,
    /// the result is true for a delete and false for a replace.
    /// </summary>
    private bool TryModifyPermissions<TPermissionsDTO>(Guid objectId, 
        IReadOnlyList<TPermissionsDTO> serverPermissions, string attrName, 
        IRepositoryReporter reporter, CancellationToken cancellationToken)
        where TPermissionsDTO : IServerPermissionsDTO
    {
        var modificationValues = serverPermissions
            .Select(AttributesReader.SerializePermissions)
            .ToArray();

        var objectGuidOctetString = objectId.ToByteArray().BuildFilterOctetString();
        var ldapFilter = new LdapAndFilter()
            .And(ObjectGuid, OperatorLdap.Equal, objectGuidOctetString);

        // An empty list is sent as a Delete of the whole attribute rather than a Replace with no
        // values.
        var isDeleteOperation = modificationValues.Length == 0;
        var ldapAttribute = isDeleteOperation
            ? new LdapAttribute(attrName)
            : new LdapAttribute(attrName, modificationValues);

        var modification = new LdapModification(
            isDeleteOperation ? LdapModification.Delete : LdapModification.Replace, ldapAttribute);

        return RequestWithExceptionsHandling(
            () =>
            {
                // The DN lookup happens inside the retried request, so after a reconnect both the
                // lookup and the Modify run again on the new connection.
                var memberDistinguishedName = GetDistinguishedName(ldapFilter);
                if (memberDistinguishedName == null)
                    return false;

                LdapConnection.Modify(memberDistinguishedName, modification);
                return true;
            },
            () => isDeleteOperation,
            reporter, cancellationToken);
    }

    public bool TryModifyObjectProfile(Guid objectId, string profileName,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryModifyObject(objectId, DomProfile, profileName, reporter, cancellationToken);
    }

    /// <summary>
    /// False is stored as an empty string, which makes TryModifyObject delete the attribute.
    /// ReadSubjectProperties treats any non-blank value as true.
    /// </summary>
    public bool TryModifyObjectUseAuthServer(Guid objectId, bool useAuthServer,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryModifyObject(objectId, DomUseAuthServer, useAuthServer ? "true" : "", reporter, cancellationToken);
    }

    public bool TryModifyObjectLocalSecurity(Guid objectId, SubjectLocalSecurity localSecurity,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return TryModifyObject(
            objectId, DomSubjectProperties, 
            AttributesReader.SerializeSubjectLocalSecurity(localSecurity),
            reporter, cancellationToken);
    }

    /// <summary>
    /// Single-valued counterpart of TryModifyPermissions. A null or empty value deletes the
    /// attribute, and any other value replaces it. The same found, not-found and failure results
    /// apply.
    /// </summary>
    private bool TryModifyObject(Guid objectId, string attrName, string? attrValue,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var objectGuidOctetString = objectId.ToByteArray().BuildFilterOctetString();
        var ldapFilter = new LdapAndFilter()
            .And(ObjectGuid, OperatorLdap.Equal, objectGuidOctetString);

        var isDeleteOperation = string.IsNullOrEmpty(attrValue);
        var ldapAttribute = isDeleteOperation
            ? new LdapAttribute(attrName)
            : new LdapAttribute(attrName, attrValue);

        var modification = new LdapModification(
            isDeleteOperation ? LdapModification.Delete : LdapModification.Replace, ldapAttribute);

        return RequestWithExceptionsHandling(
            () =>
            {
                var memberDistinguishedName = GetDistinguishedName(ldapFilter);
                if (memberDistinguishedName == null)
                    return false;

                LdapConnection.Modify(memberDistinguishedName, modification);
                return true;
            },
            () => isDeleteOperation,
            reporter, cancellationToken);
    }

    /// <summary>
    /// Returns every group under the root, optionally narrowed by a sAMAccountName substring.
    /// Building each description issues one extra Read per parent group listed in memberOf.
    /// </summary>
    public async Task<IReadOnlyList<RoleDescription>> GetRolesAsync(string? filterString,
        IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        var rolesFilter = FiltersBuilder.BuildRolesFilter();
        if (!string.IsNullOrEmpty(filterString))
            rolesFilter.And(AccountName, OperatorLdap.ContainsSubstring, MaskIllegalSymbols(filterString));

        return await EnumerateEntries(RootDistinguishedName,
                rolesFilter, AttributesReader.ReadRoleDescriptionAttributes,
                ldapEntry => AttributesReader.ReadRoleDescription(ldapEntry, LdapConnection), 
                LdapConnection.ScopeSub,
                reporter, cancellationToken)
            .ToListAsync(cancellationToken);
    }

    public async Task<RoleDescription?> GetRoleByIdAsync(RoleId roleId,
        IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        var encodedId = roleId.ToByteArray().BuildFilterOctetString();
        var ldapFilter = FiltersBuilder.BuildRolesFilter()
            .And(ObjectGuid, OperatorLdap.Equal, encodedId);

        var role = await EnumerateEntries(RootDistinguishedName,
                ldapFilter, AttributesReader.ReadRoleDescriptionAttributes,
                ldapEntry => AttributesReader.ReadRoleDescription(ldapEntry, LdapConnection),
                LdapConnection.ScopeSub,
                reporter, cancellationToken)
            .FirstOrDefaultAsync(cancellationToken);

        if (role == null)
            reporter.RoleNotFound();

        return role;
    }

    /// <summary>
    /// Like GetRoleByIdAsync, but also reads the member attribute and then loads each member to
    /// split them into child roles and enabled users.
    /// </summary>
    public async Task<RoleGraphEntry?> GetRoleFullInfoAsync(RoleId roleId,
        IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        var encodedId = roleId.ToByteArray().BuildFilterOctetString();
        var ldapFilter = FiltersBuilder.BuildRolesFilter()
            .And(ObjectGuid, OperatorLdap.Equal, encodedId);

        var role = await EnumerateEntries(RootDistinguishedName,
                ldapFilter, AttributesReader.ReadRoleFullInfoAttributes,
                ldapEntry => AttributesReader.ReadRoleFullInfo(ldapEntry, LdapConnection, DomainName),
                LdapConnection.ScopeSub,
                reporter, cancellationToken)
            .FirstOrDefaultAsync(cancellationToken);

        if (role == null)
            reporter.RoleNotFound();

        return role;
    }

    /// <summary>
    /// Lists only the roles named in the user's own memberOf attribute; roles inherited through
    /// nested groups are not followed. Returns null when the user is not found or when the entry
    /// could not be mapped.
    /// </summary>
    public async Task<IReadOnlyList<RoleDescription>?> TryGetDirectRolesForUserAsync(UserId userId, 
        IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        var encodedId = userId.ToByteArray().BuildFilterOctetString();
        var ldapFilter = FiltersBuilder.BuildActiveAndInactiveUserFilter()
            .And(ObjectGuid, OperatorLdap.Equal, encodedId);

        var userRoles = await EnumerateEntries(RootDistinguishedName,
            ldapFilter, AttributesReader.ReadUserRolesAttributes,
            ldapEntry => AttributesReader.ReadUserRoles(ldapEntry, LdapConnection), LdapConnection.ScopeSub,
                reporter, cancellationToken)
            .FirstOrDefaultAsync(cancellationToken);

        if (userRoles == null)
            reporter.UserNotFound();

        return userRoles;
    }

    /// <summary>
    /// Finds roles whose video-server permission values contain the server id as a substring. Each
    /// role's permissions are rewritten without that server, and roles left with no permissions
    /// lose the attribute. The result lists the roles whose modify call returned true.
    /// </summary>
    public async Task<IReadOnlyList<RoleId>> RemoveServerForAllRoles(
        VideoServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var changedRolesIds = new List<RoleId>();

        var ldapFilter = FiltersBuilder.BuildRolesFilter()
            .And(VideoServersPermissions, OperatorLdap.ContainsSubstring, serverId.ToString()!);

        await foreach (var role in EnumerateEntries(RootDistinguishedName,
                           ldapFilter, AttributesReader.ReadRolePermissionsForVideoServersAttributes,
                           ldapEntry =>
                           {
                               var permissions = AttributesReader.ReadRolePermissionsForVideoServers(ldapEntry);
                               return (permissions.RoleIdentity.Id, permissions);
                           }, LdapConnection.ScopeSub,
                           reporter, cancellationToken))
        {
            // A substring match can also select roles where the id only appears inside another
            // value. The exact Id comparison here decides what is actually removed, and the role
            // is rewritten even if nothing was removed.
            var newPermissions = role.Item2.ServerPermissions.Where(p => p.Id != serverId).ToList();
            var changed = TryModifyPermissions(role.Item1.InternalId, newPermissions, reporter, cancellationToken);

            if (changed)
                changedRolesIds.Add(role.Item1);
        }

        return changedRolesIds;
    }

    /// <summary>
    /// Analytics-server counterpart of the overload above, working the same way on the analytics
    /// permission attribute.
    /// </summary>
    public async Task<IReadOnlyList<RoleId>> RemoveServerForAllRoles(
        AnalyticsServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var changedRolesIds = new List<RoleId>();

        var filter = FiltersBuilder.BuildRolesFilter()
            .And(AnalyticsServersPermissions, OperatorLdap.ContainsSubstring, serverId.ToString()!);

        await foreach (var role in EnumerateEntries(RootDistinguishedName,
                           filter, AttributesReader.ReadRolePermissionsForAnalyticsServersAttributes,
                           ldapEntry =>
                           {
                               var permissions = AttributesReader.ReadRolePermissionsForAnalyticsServers(ldapEntry);
                               return (permissions.RoleIdentity.Id, permissions);
                           }, LdapConnection.ScopeSub,
                           reporter, cancellationToken))
        {
            var newPermissions = role.Item2.ServerPermissions.Where(p => p.Id != serverId).ToList();
            var changed = TryModifyPermissions(role.Item1.InternalId, newPermissions, reporter, cancellationToken);

            if (changed)
                changedRolesIds.Add(role.Item1);
        }

        return changedRolesIds;
    }

    /// <summary>
    /// Returns immediately, before the search has run. The synchronous LDAP search runs on a
    /// background task and writes each mapped entry to an unbounded channel, which the caller reads
    /// asynchronously. Cancellation before the start yields an empty sequence; cancellation later
    /// stops the loop and completes the channel.
    /// </summary>
    private IAsyncEnumerable<T> EnumerateEntries<T>(
        string @base, LdapFilter filter, string[] attrs, Func<LdapEntry, T> selector, 
        int scope, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            reporter.OperationCanceled();
            return AsyncEnumerable.Empty<T>();
        }

        var channel = Channel.CreateUnbounded<T>();
        
        _ = TaskHelper.SafeRunTask(() =>
        {
            // A failed search becomes an empty result after reporting, so the loop below does not
            // run and the channel is completed, ending the caller's enumeration.
            var searchResults = RequestWithExceptionsHandling(
                () => LdapConnection.Search(@base, scope, filter.ToString(), attrs, false),
                () => EmptySearchResult.Instance,
                reporter, cancellationToken);

            while (searchResults.HasMore() && !cancellationToken.IsCancellationRequested)
            {
                // Each entry is fetched and mapped under its own error handling. A referral is
                // skipped, and an exception from Next or from the selector is reported and drops
                // only that entry, while the loop continues as long as HasMore is true.
                RequestWithExceptionsHandling(() =>
                {
                    LdapEntry entry;
                    try
                    {
                        entry = searchResults.Next();
                    }
                    catch (LdapReferralException)
                    {
                        return 0;
                    }

                    var x = selector(entry);
                    channel.Writer.TryWrite(x);
                    return 0;
                }, () => 0, reporter, cancellationToken);
            }

            // Completing the writer is what ends ReadAllAsync for the caller. Without this call,
            // FirstOrDefaultAsync and ToListAsync would wait until cancellation.
            channel.Writer.TryComplete();
        }, reporter.OperationCanceled, cancellationToken);

        return channel.Reader.ReadAllAsync(cancellationToken);
    }
    
    /// <summary>
    /// Makes at most two attempts. Only an exception whose message starts with "Connection closed"
    /// can lead to a second try, and only when CheckAndUpdateConnection returns true. Every other
    /// failure is reported once and yields defaultValue.
    /// </summary>
    private async Task<T> RequestWithExceptionsHandling<T>(
        Func<Task<T>> request, Func<T> defaultValue, 
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        for (int @try = 0; @try < 2; @try++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                reporter.OperationCanceled();
                return defaultValue();
            }

            try
            {
                return await request();
            }
            catch (Exception e) when (e.Message.StartsWith("Connection closed"))
            {
                if (CheckAndUpdateConnection())
                    continue; // connection restored, we make another attempt
            
                reporter.ConnectionClosed(e);
                break;
            }
            catch (LdapException e) when (e.Message.StartsWith("Insufficient Access Rights"))
            {
                reporter.InsufficientAccessRights(e);
                break;
            }
            catch (OperationCanceledException)
            {
                reporter.OperationCanceled();
                break;
            }
            catch (Exception e)
            {
                reporter.UnknownError(e);
                break;
            }
        }
        
        return defaultValue();
    }

    /// <summary>
    /// Synchronous twin of the overload above with the same retry and reporting rules.
    /// EnumerateEntries and the modify methods use it.
    /// </summary>
    private T RequestWithExceptionsHandling<T>(
        Func<T> request, Func<T> defaultValue, 
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        for (int @try = 0; @try < 2; @try++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                reporter.OperationCanceled();
                return defaultValue();
            }

            try
            {
                return request();
            }
            catch (Exception e) when (e.Message.StartsWith("Connection closed"))
            {
                if (CheckAndUpdateConnection())
                    continue; // connection restored, we make another attempt
            
                reporter.ConnectionClosed(e);
                break;
            }
            catch (LdapException e) when (e.Message.StartsWith("Insufficient Access Rights"))
            {
                reporter.InsufficientAccessRights(e);
                break;
            }
            catch (OperationCanceledException)
            {
                reporter.OperationCanceled();
                break;
            }
            catch (Exception e)
            {
                reporter.UnknownError(e);
                break;
            }
        }
        
        return defaultValue();
    }

    #region GetUsersByName

    /// <summary>
    /// Searches under the root group for containers whose name or active users whose sAMAccountName
    /// contains the filter. It then returns a tree holding those matches plus every ancestor
    /// between them and the root, so each match appears under its path.
    /// </summary>
    public async Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, UserGroupId? rootGroupId,
        IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        var normalizedFilter = MaskIllegalSymbols(filter);

        return await RequestWithExceptionsHandling(
            async () =>
            {
                var rootGroup = await GetGroupByIdAsync(rootGroupId, reporter, cancellationToken);
                
                var userOrGroupFilter = FiltersBuilder.BuildFilteredActiveUserOrGroupFilter(normalizedFilter);
                var entities =
                    GetDistinguishedNameList(userOrGroupFilter, rootGroup.DistinguishedName);
                if (entities.Count == 0)
                    return Array.Empty<TreeItem<Entity>>();

                // Nodes are linked by normalized DN. Each entity's key is its own DN and its
                // parent key is its DN minus the first component. Entities whose parent key equals
                // the root's key become top-level items.
                return TreeHelpers.GenerateTree(
                (await GetTreeEntities(
                    rootGroup.DistinguishedName, 
                    entities, 
                    reporter, 
                    cancellationToken)), 
                    c => DnKey(c.DistinguishedName), 
                    c => DnKey(GetParentDn(c.DistinguishedName)), 
                    DnKey(rootGroup.DistinguishedName));
            },
            Array.Empty<TreeItem<Entity>>,
            reporter, cancellationToken);
    }

    /// <summary>
    /// Expands each matched DN into itself plus its ancestors below the root, removes duplicates,
    /// and fetches all of them with a single OR-of-DN filter under the root.
    /// </summary>
    private async Task<List<Entity>> GetTreeEntities(
        string root, 
        IEnumerable<string> entities, 
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var all = new List<string>();
        foreach (var entity in entities)
        {
            all.AddRange(GetAllParents(root, entity));
        }

        return await EnumerateEntries(root,
                FiltersBuilder.BuildGetEntityByDnFilter(all.Distinct()), 
                AttributesReader.ReadUserOrGroupAttributes,
                ldapEntry => AttributesReader.ReadUserOrGroup(ldapEntry, DomainName), 
                LdapConnection.ScopeSub,
                reporter, cancellationToken)
            .ToListAsync(cancellationToken);
    }
    
    /// <summary>
    /// Walks up one component at a time, including the entity and excluding the root. For example,
    /// with root "DC=corp,DC=local" and entity "CN=Ann,OU=Sales,DC=corp,DC=local", it yields the
    /// entity and "OU=Sales,DC=corp,DC=local".
    /// </summary>
    private static IReadOnlyList<string> GetAllParents(
        string root, 
        string entity)
    {
        var parent = entity;
        var result = new List<string>();
        while (DnKey(parent) != DnKey(root))
        {
            result.Add(parent);
            var next = GetParentDn(parent);
            // GetParentDn returns its input when no unescaped comma is left. Without this check, a
            // DN outside the root would loop forever.
            if (next == parent)
                break;
            parent = next;
        }

        return result;
    }

    /// <summary>
    /// Runs a synchronous subtree search that requests only the DN and materializes all matching
    /// DNs. Referrals are skipped, and exceptions propagate to the caller's wrapper.
    /// </summary>
    private List<string> GetDistinguishedNameList(LdapFilter filter, string @base)
    {
        var all = LdapConnection.Search(
            @base,
            LdapConnection.ScopeSub,
            filter.ToString(),
            new[] { DistinguishedName },
            false);

        return SafeEnumerable(all)
            .Select(entry => entry.Dn)
            .ToList();
    }
    
    /// <summary>
    /// Normalizes a DN for comparison by removing every space and upper-casing. For example,
    /// "OU=Sales, DC=corp" becomes "OU=SALES,DC=CORP". Spaces inside values are removed too, so
    /// "OU=New York" and "OU=NewYork" compare equal.
    /// </summary>
    private static string DnKey(string distinguishedName) => distinguishedName.Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Drops the first component by cutting at the first comma that is not escaped. The character
    /// after a backslash is skipped, so "CN=Smith\, John,OU=Sales" yields "OU=Sales". Any space
    /// after the comma is kept, and DnKey ignores it.
    /// </summary>
    private static string GetParentDn(string distinguishedName)
    {
        for (var i = 0; i < distinguishedName.Length; i++)
        {
            if (distinguishedName[i] == '\\')
                i++;
            else if (distinguishedName[i] == ',')
                return distinguishedName.Substring(i + 1);
        }

        return distinguishedName;
    }

    /// <summary>
    /// Lazy iterator over search results that skips entries whose Next call throws a referral
    /// exception. Any other exception propagates when the caller enumerates.
    /// </summary>
    private IEnumerable<LdapEntry> SafeEnumerable(ILdapSearchResults searchResults)
    {
        while (searchResults.HasMore())
        {
            LdapEntry? entry = null;
            try
            {
                entry = searchResults.Next();
            }
            catch (LdapReferralException)
            { 
                // ignore
            }

            if (entry != null)
                yield return entry;
        }
    }

    #endregion

    /// <summary>
    /// Each Read method is paired with an attribute array naming what that reader needs. A search
    /// that maps with a reader must request the matching array, or the required attributes will be
    /// absent. Missing attributes are detected here by catching KeyNotFoundException from
    /// GetAttribute.
    /// </summary>
    private static class AttributesReader
    {
        public static string[] ReadGroupDescriptionAttributes =>
            new[] { ObjectGuid, GroupName };

        /// <summary>
        /// A missing objectGUID becomes Guid.Empty and a missing name becomes an empty string, so
        /// any entry can be mapped without throwing.
        /// </summary>
        public static InternalGroupDescription ReadGroupDescription(LdapEntry ldapEntry)
        {
            string? ReadGroupName(LdapEntry entry) =>
                entry.GetAttribute(GroupName)?.StringValue ?? string.Empty;

            var objectGuid = ldapEntry.GetAttribute(ObjectGuid);

            return new InternalGroupDescription(
                new UserGroupId(objectGuid == null ? Guid.Empty : new Guid(objectGuid.ByteValue)),
                ldapEntry.Dn, ReadGroupName(ldapEntry));
        }

        /// <summary>
        /// Builds properties from three optional attributes. Missing or unparsable
        /// domSubjectProperties JSON gives a local security value with all five flags false, and
        /// any non-blank domUseAuth value counts as true.
        /// </summary>
        private static SubjectProperties ReadSubjectProperties(LdapEntry ldapEntry)
        {
            var useProfileName = ReadProfileName(ldapEntry);
            var useAuthServer = !string.IsNullOrWhiteSpace(ReadAttributeStringValueOrEmpty(
                ldapEntry, DomUseAuthServer));
            var subjectProperties = DeserializeOrDefault<SubjectPropertiesDTO>(
                ReadAttributeStringValueOrEmpty(ldapEntry, DomSubjectProperties));
            return subjectProperties == null
                ? new SubjectProperties(
                    useProfileName, useAuthServer, new SubjectLocalSecurity(false, false, false, false, false))
                : new SubjectProperties(useProfileName, useAuthServer, subjectProperties.LocalSecurity);
        }
        
        /// <summary>
        /// JSON shape stored in domSubjectProperties. With the Web defaults it is written as an
        /// object with a camelCase localSecurity property.
        /// </summary>
        public record SubjectPropertiesDTO(SubjectLocalSecurity LocalSecurity);

        internal static string SerializeSubjectLocalSecurity(SubjectLocalSecurity localSecurity)
        {
            return JsonSerializer.Serialize(
                new SubjectPropertiesDTO(localSecurity), JsonSerializerOptions);
        }

        private static string? ReadProfileName(LdapEntry ldapEntry)
        {
            return ReadAttributeStringValueOrEmpty(ldapEntry, DomProfile);
        }

        private static string? ReadAuthServerAddress(LdapEntry ldapEntry)
        {
            return ReadAttributeStringValueOrEmpty(ldapEntry, DomAuthServer);
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the attribute is absent.
        /// </summary>
        private static string? ReadAttributeStringValueOrEmpty(LdapEntry ldapEntry, string attrName)
        {
            try
            {
                return ldapEntry.GetAttribute(attrName).StringValue;
            }
            catch (KeyNotFoundException) { }

            return string.Empty;
        }

        private static string[] ReadAttributeStringsArrayOrEmpty(LdapEntry ldapEntry, string attrName)
        {
            try
            {
                return ldapEntry.GetAttribute(attrName).StringValueArray;
            }
            catch (KeyNotFoundException) { }

            return Array.Empty<string>();
        }

        public static string[] ReadRoleIdentityAttributes => new[] { AccountName, ObjectGuid };

        /// <summary>
        /// Requires both sAMAccountName and objectGUID. The 16 GUID bytes from the entry are passed
        /// directly to the Guid constructor.
        /// </summary>
        public static RoleIdentity ReadRoleIdentity(LdapEntry ldapEntry)
        {
            var name = ldapEntry.GetAttribute(AccountName).StringValue;
            return new RoleIdentity(new RoleId(new Guid(ldapEntry.GetAttribute(ObjectGuid).ByteValue)), name);
        }

        public static string[] ReadRoleDescriptionAttributes => new[]
        {
            AccountName, ObjectGuid,
            MemberOf, DomProfile, DomUseAuthServer, DomSubjectProperties
        };

        /// <summary>
        /// Reads the role's own identity and properties, then issues one synchronous Read per
        /// memberOf DN on the given connection to get each parent role's identity. Because it runs
        /// in the search selector, this Read happens on the background enumeration task.
        /// </summary>
        public static RoleDescription ReadRoleDescription(LdapEntry ldapEntry, LdapConnection ldapConnection)
        {
            var identity = ReadRoleIdentity(ldapEntry);
            var properties = ReadSubjectProperties(ldapEntry);

            var membersOfDn = ReadAttributeStringsArrayOrEmpty(ldapEntry, MemberOf);
            var memberOfs = new List<RoleIdentity>(membersOfDn.Length);
            foreach (var memberOfDn in membersOfDn)
            {
                var roleIdentity = ReadRoleIdentity(ldapConnection.Read(memberOfDn, ReadRoleIdentityAttributes));
                memberOfs.Add(roleIdentity);
            }

            return new RoleDescription(identity, properties, memberOfs);
        }

        public static string[] ReadRoleFullInfoAttributes => new[]
        {
            AccountName, ObjectGuid, 
            MemberOf,  Member, 
            DomProfile, DomUseAuthServer, DomSubjectProperties
        };

        /// <summary>
        /// Loads every DN in the member attribute. Entries whose objectClass includes "group"
        /// become child roles. Other entries are treated as users and kept only when
        /// ReadUserIsDisabled returns false.
        /// </summary>
        public static RoleGraphEntry ReadRoleFullInfo(LdapEntry ldapEntry, LdapConnection ldapConnection,
            string domainName)
        {
            var roleDescription = ReadRoleDescription(ldapEntry, ldapConnection);

            var membersDn = ReadAttributeStringsArrayOrEmpty(ldapEntry, Member);
            var members = new List<RoleIdentity>(membersDn.Length);
            var membersOfRoles = new List<UserIdentity>(membersDn.Length);
            foreach (var memberDn in membersDn)
            {
                var memberEntry = ldapConnection.Read(memberDn,
                    new[] { ObjectClass, UserAccountControl, ObjectGuid, AccountName });
                if (ReadEntryIsRole(memberEntry))
                {
                    // is a role
                    members.Add(ReadRoleIdentity(memberEntry));
                    continue;
                }

                if (ReadUserIsDisabled(memberEntry))
                    continue;

                var identity = ReadUserIdentity(memberEntry, domainName);
                membersOfRoles.Add(identity);
            }

            return new RoleGraphEntry(roleDescription, membersOfRoles, members);
        }

        public static string[] ReadUserRolesAttributes => new[]
        {
            MemberOf
        };

        /// <summary>
        /// Reads a full RoleDescription for every group in the user's memberOf. Each of those
        /// groups triggers its own Read and then another Read per parent of that group.
        /// </summary>
        public static IReadOnlyList<RoleDescription> ReadUserRoles(LdapEntry ldapEntry, LdapConnection ldapConnection)
        {
            var membersOfDn = ReadAttributeStringsArrayOrEmpty(ldapEntry, MemberOf);
            var memberOfs = new List<RoleDescription>(membersOfDn.Length);
            foreach (var memberOfDn in membersOfDn)
            {
                var roleDescription = ReadRoleDescription(ldapEntry:ldapConnection.Read(memberOfDn,
                    ReadRoleDescriptionAttributes), ldapConnection);
                memberOfs.Add(roleDescription);
            }

            return memberOfs;

        }        
        
        private static bool ReadEntryIsRole(LdapEntry memberEntry)
        {
            return memberEntry.GetAttribute(ObjectClass).StringValueArray
                .Contains("group");
        }

        /// <summary>
        /// Returns true when the parsed userAccountControl value has the bit with value 2 set, and
        /// also when the attribute is missing. A value that does not parse as an integer returns
        /// false, so that member is kept.
        /// </summary>
        private static bool ReadUserIsDisabled(LdapEntry ldapEntry)
        {
            try
            {
                var uac = ldapEntry.GetAttribute(UserAccountControl).StringValue;
                return int.TryParse(uac, out int value) && (value & 2) != 0;
            }
            catch (KeyNotFoundException)
            {
                return true;
            }
        }

        public static string[] ReadUserIdentityAttributes => new[] { AccountName, ObjectGuid };

        public static UserIdentity ReadUserIdentity(LdapEntry ldapEntry, string domainName)
        {
            var name = ldapEntry.GetAttribute(AccountName).StringValue;
            return new UserIdentity(
                new UserId(new Guid(ldapEntry.GetAttribute(ObjectGuid).ByteValue)),
                new UserName(domainName, name));
        }

        public static string[] ReadUserDescriptionAttributes => new[]
            { AccountName, ObjectGuid, DomProfile, DomUseAuthServer, DomSubjectProperties };

        public static UserDescription ReadUserDescription(LdapEntry ldapEntry, string domainName)
        {
            var identity = ReadUserIdentity(ldapEntry, domainName);
            var properties = ReadSubjectProperties(ldapEntry);
            return new UserDescription(identity, properties);
        }

        public static string[] ReadRolePermissionsForVideoServersAttributes => new[]
        {
            ObjectGuid, AccountName, VideoServersPermissions
        };

        /// <summary>
        /// Maps a role entry to its identity and the video-server permissions decoded from the JSON
        /// values.
        /// </summary>
        public static RolePermissionsDTO<VideoServerPermissionsDTO> ReadRolePermissionsForVideoServers(
            LdapEntry ldapEntry)
        {
            return ReadRolePermissions<VideoServerPermissionsDTO>(ldapEntry, VideoServersPermissions,
                (roleIdentity, serversPermissions) => new RolePermissionsDTO<VideoServerPermissionsDTO>(roleIdentity, serversPermissions));
        }

        public static string[] ReadRolePermissionsForAnalyticsServersAttributes => new[]
        {
            ObjectGuid, AccountName, AnalyticsServersPermissions
        };

        public static RolePermissionsDTO<AnalyticsServerPermissionsDTO> ReadRolePermissionsForAnalyticsServers(
            LdapEntry ldapEntry)
        {
            return ReadRolePermissions<AnalyticsServerPermissionsDTO>(ldapEntry, AnalyticsServersPermissions,
                (roleIdentity, serversPermissions) => new RolePermissionsDTO<AnalyticsServerPermissionsDTO>(roleIdentity, serversPermissions));
        }

        /// <summary>
        /// A missing permission attribute yields an empty list. Values that are empty or fail to
        /// deserialize are dropped, so one malformed value does not hide the others.
        /// </summary>
        private static RolePermissionsDTO<TServerPermissionsDTO> ReadRolePermissions<TServerPermissionsDTO>(
            LdapEntry ldapEntry, string attrName, Func<RoleIdentity, IReadOnlyList<TServerPermissionsDTO>, RolePermissionsDTO<TServerPermissionsDTO>> createResult)
            where TServerPermissionsDTO : IServerPermissionsDTO
        {
            var roleGuid = new Guid(ldapEntry.GetAttribute(ObjectGuid).ByteValue);
            var name = ldapEntry.GetAttribute(AccountName).StringValue;
            var roleIdentity = new RoleIdentity(new RoleId(roleGuid), name);

            string[] serverPermissionsString;
            try
            {
                serverPermissionsString = ldapEntry.GetAttribute(attrName).StringValueArray;
            }
            catch (KeyNotFoundException)
            {
                return createResult(roleIdentity, Array.Empty<TServerPermissionsDTO>());
            }

            var permissions = serverPermissionsString
                .Select(DeserializeOrDefault<TServerPermissionsDTO>)
                .Where(item => item != null!)
                .Cast<TServerPermissionsDTO>()
                .ToList();

            return createResult(roleIdentity, permissions);
        }

        /// <summary>
        /// Returns default for an empty string or any deserialization exception. Callers use this
        /// to treat corrupt JSON as absent.
        /// </summary>
        private static T? DeserializeOrDefault<T>(string s)
        {
            if (string.IsNullOrEmpty(s))
                return default;
            try
            {
                return JsonSerializer.Deserialize<T>(s, JsonSerializerOptions);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Serialized with the same Web options used for reading, so the property-name casing
        /// round-trips through the directory.
        /// </summary>
        internal static string SerializePermissions<TServerPermissionsDTO>(
            TServerPermissionsDTO permissions)
            where TServerPermissionsDTO : IServerPermissionsDTO
        {
            return JsonSerializer.Serialize(permissions, JsonSerializerOptions);
        }

        public static string[] ReadUserOrGroupAttributes => new[]
        {
            ObjectGuid, AccountName, GroupName, ObjectClass, ObjectCategory, DomProfile
        };

        /// <summary>
        /// Decides the kind by objectClass and objectCategory. It builds a User when objectClass
        /// includes "user" and the lower-cased category contains "person", and a Group otherwise.
        /// The name comes from sAMAccountName, falling back to name, and the profile is optional.
        /// </summary>
        public static Entity ReadUserOrGroup(LdapEntry ldapEntry, string domainName)
        {
            var id = new Guid(ldapEntry.GetAttribute(ObjectGuid).ByteValue);

            string? profileName = null;
            try
            {
                profileName = ldapEntry.GetAttribute(DomProfile).StringValue;
            }
            catch (KeyNotFoundException)
            {
            }

            string name;
            try
            {
                name = ldapEntry.GetAttribute(AccountName).StringValue;
            }
            catch (KeyNotFoundException)
            {
                name = ldapEntry.GetAttribute(GroupName).StringValue;
            }

            var dn = ldapEntry.Dn;
            var classes = ldapEntry.GetAttribute(ObjectClass).StringValueArray;
            var category = ldapEntry.GetAttribute(ObjectCategory).StringValue.ToLower();

            if (classes.Contains("user") && category.Contains("person"))
                return new User(new UserIdentity(new UserId(id), new UserName(domainName, name)), profileName ?? string.Empty, dn);

            return new Group(new UserGroupId(id), name, profileName ?? string.Empty, dn);
        }

        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive property matching when
        /// reading.
        /// </summary>
        private static JsonSerializerOptions JsonSerializerOptions { get; } = new(JsonSerializerDefaults.Web);
    }

    /// <summary>
    /// Minimal group data needed internally: the id, the DN used as a search base, and the display
    /// name.
    /// </summary>
    private sealed record InternalGroupDescription(UserGroupId Id, string DistinguishedName, string Name);

    /// <summary>
    /// Filter factories. Here "group" in method names means an organizational unit or container
    /// used for browsing, while roles are directory objects whose objectClass is group.
    /// </summary>
    private static class FiltersBuilder
    {
        /// <summary>
        /// Builds a filter for active users.
        /// </summary>
        public static LdapAndFilter BuildActiveUserFilter()
        {
            // Adds a NonEqual test with value "2" against the userAccountControl attribute
            // carrying the matching-rule suffix to the base user filter.
            return BuildActiveAndInactiveUserFilter()
                .And(UserAccountControl + UserAccountControl_IsActiveMask, OperatorLdap.NonEqual, "2");
        }

        /// <summary>
        /// Builds a filter for active and inactive users.
        /// </summary>
        public static LdapAndFilter BuildActiveAndInactiveUserFilter()
        {
            return new LdapAndFilter()
                .And(ObjectCategory, OperatorLdap.Equal, "person")
                .And(ObjectClass, OperatorLdap.Equal, "user");
        }

        /// <summary>
        /// Builds a filter to search for groups.
        /// </summary>
        public static LdapOrFilter BuildGroupFilter()
        {
            return new LdapOrFilter()
                .Or(ObjectClass, OperatorLdap.Equal, "organizationalUnit")
                .Or(ObjectClass, OperatorLdap.Equal, "container");
        }

        /// <summary>
        /// Builds a filter to search for active users and groups.
        /// </summary>
        public static LdapAndFilter BuildActiveUserOrGroupFilter()
        {
            return new LdapAndFilter()
                .And(BuildGroupFilter()
                    .Or(BuildActiveUserFilter()));
        }

        /// <summary>
        /// Builds a filter to search for active and inactive users and groups.
        /// </summary>
        public static LdapAndFilter BuildActiveAndInactiveUserOrGroupFilter()
        {
            return new LdapAndFilter()
                .And(BuildGroupFilter()
                    .Or(BuildActiveAndInactiveUserFilter()));
        }

        /// <summary>
        /// Builds a filter to search for Roles.
        /// </summary>
        public static LdapAndFilter BuildRolesFilter()
        {
            return new LdapAndFilter()
                .And(ObjectClass, OperatorLdap.Equal, "group");
        }

        /// <summary>
        /// The filter argument must already be escaped with MaskIllegalSymbols. It matches
        /// containers by name substring or active users by sAMAccountName substring.
        /// </summary>
        public static LdapOrFilter BuildFilteredActiveUserOrGroupFilter(string filter)
        {
            return new LdapOrFilter()
                .Or(BuildFilteredGroupFilter(filter))
                .Or(BuildFilteredActiveUserFilter(filter));
        }
        
        private static LdapAndFilter BuildFilteredActiveUserFilter(string filter)
        {
            return BuildActiveUserFilter()
                .And(AccountName, OperatorLdap.ContainsSubstring, filter);
        }
        
        private static LdapAndFilter BuildFilteredGroupFilter(string filter)
        {
            return new LdapAndFilter()
                .And(GroupName, OperatorLdap.ContainsSubstring, filter)
                .And(BuildGroupFilter());
        }

        /// <summary>
        /// ORs one distinguishedName equality per DN, escaping each value. Or returns the filter
        /// that is used next, so result is reassigned on every step.
        /// </summary>
        public static LdapOrFilter BuildGetEntityByDnFilter(IEnumerable<string> dNames)
        {
            var result = new LdapOrFilter();
            foreach (var dn in dNames)
            {
                result = result.Or(DistinguishedName, OperatorLdap.Equal, MaskIllegalSymbols(dn));
            }

            return result;
        }
    }

    private class EmptySearchResult : ILdapSearchResults
    {
        public static readonly EmptySearchResult Instance = new();
        
        public IEnumerator<LdapEntry> GetEnumerator() => Enumerable.Empty<LdapEntry>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public bool HasMore() => false;
        public LdapEntry Next() => throw new InvalidOperationException();
        public int Count => 0;
        public LdapControl[] ResponseControls => Array.Empty<LdapControl>();
    }
}
