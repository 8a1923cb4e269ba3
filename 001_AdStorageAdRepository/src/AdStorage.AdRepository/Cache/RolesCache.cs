/*
 * Caches four views of roles: the role list, descriptions by role id, graph entries by role id and
 * direct roles per user. Each view is filled separately. Setting the list also fills the
 * descriptions. A property update drops the three views that copy role properties and rewrites
 * only that role's description. Reset, called by the base class timer, clears all four.
 */
using System.Collections.Concurrent;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.AdRepository.Cache;

/// <summary>
/// Список ролей, описания ролей, роли с участниками и прямые роли пользователей
/// </summary>
public sealed class RolesCache : CacheBase
{
    /// <summary>
    /// This field is volatile so that other threads see both the list that Set publishes and the
    /// null written on invalidation. Null means the list is not cached.
    /// </summary>
    private volatile IReadOnlyList<RoleDescription> _roles;
    private readonly ConcurrentDictionary<RoleId, RoleDescription> _descriptions = new();
    private readonly ConcurrentDictionary<RoleId, RoleGraphEntry> _fullInfos = new();
    private readonly ConcurrentDictionary<UserId, IReadOnlyList<RoleDescription>> _userRoles = new();

    public RolesCache(TimeSpan refreshPeriod) : base(refreshPeriod)
    {
    }

    /// <summary>
    /// The field is read once into the out value, so the check and the returned list agree even if
    /// another thread clears the field meanwhile.
    /// </summary>
    public bool TryGet(out IReadOnlyList<RoleDescription> roles) => (roles = _roles) != null;

    public void Set(IReadOnlyList<RoleDescription> roles)
    {
        foreach (var role in roles)
            _descriptions[role.Identity.Id] = role;
        // Descriptions are stored before the list is published, so a reader that sees the list can
        // already look up each of its roles by id. If two roles share an id, the later one is
        // kept.
        _roles = roles;
    }

    public bool TryGetRoleById(RoleId roleId, out RoleDescription role) => _descriptions.TryGetValue(roleId, out role);

    public void SetDescription(RoleId roleId, RoleDescription role) => _descriptions[roleId] = role;

    public bool TryGetFullInfo(RoleId roleId, out RoleGraphEntry role) => _fullInfos.TryGetValue(roleId, out role);

    public void SetFullInfo(RoleId roleId, RoleGraphEntry role) => _fullInfos[roleId] = role;

    public bool TryGetDirectRoles(UserId userId, out IReadOnlyList<RoleDescription> roles) => _userRoles.TryGetValue(userId, out roles);

    public void SetUserRoles(UserId userId, IReadOnlyList<RoleDescription> roles) => _userRoles[userId] = roles;

    public bool TryUpdateRoleProperties(RoleId roleId, RolePropertiesUpdateRequest request,
        ref bool localSecurityChanged, ref bool propertiesChanged, out RoleDescription role)
    {
        // список, роли с участниками и роли пользователей хранят прежние свойства
        _roles = null;
        _fullInfos.Clear();
        _userRoles.Clear();
        // The three views are cleared even when the role is not cached. In that case the method
        // returns false with a null role and leaves both ref flags untouched.
        if (!_descriptions.TryGetValue(roleId, out var old))
        {
            role = null;
            return false;
        }

        // The record copy keeps every field of the old description and replaces only Properties,
        // which is built from the old properties and the request.
        role = _descriptions[roleId] = old with { Properties = SubjectPropertiesHelper.With(old.Properties, request.Properties) };
        localSecurityChanged = role.Properties.LocalSecurity != old.Properties.LocalSecurity;
        // Putting the old LocalSecurity back before comparing makes this flag cover only the other
        // properties. For example, a change to LocalSecurity alone sets localSecurityChanged to
        // true and propertiesChanged to false.
        propertiesChanged = role.Properties with { LocalSecurity = old.Properties.LocalSecurity } != old.Properties;
        return true;
    }

    public override void Reset()
    {
        _roles = null;
        _descriptions.Clear();
        _fullInfos.Clear();
        _userRoles.Clear();
    }
}
