/*
 * Caches each role's permissions on one kind of server in a concurrent dictionary keyed by role
 * id. Callers try TryGet first and fill misses with Set. The base class timer calls Reset every
 * refresh period, which clears the dictionary. The two sealed subclasses fix the server id and DTO
 * types for video and analytics servers.
 */
using System.Collections.Concurrent;
using AdStorage.Entities;
using TelreRex.Enterprise.Domain.Shared;

namespace AdStorage.AdRepository.Cache;

/// <summary>
/// Права ролей на серверы одного вида
/// </summary>
public class PermissionsCache<TId, TRolePermissionsDTO> : CacheBase
    where TId : IServerId
{
    private readonly ConcurrentDictionary<RoleId, TRolePermissionsDTO> _permissions = new();

    public PermissionsCache(TimeSpan refreshPeriod) : base(refreshPeriod)
    {
    }

    public bool TryGet(RoleId roleId, out TRolePermissionsDTO permissions) => _permissions.TryGetValue(roleId, out permissions);

    /// <summary>
    /// The indexer overwrites an entry already stored for the role, so the last Set wins.
    /// </summary>
    public void Set(RoleId roleId, TRolePermissionsDTO permissions) => _permissions[roleId] = permissions;

    /// <summary>
    /// Права ролей, у которых удален сервер <paramref name="serverId"/>, будут прочитаны заново
    /// </summary>
    public void RemoveServerForAllRoles(IReadOnlyList<RoleId> roleIds, TId serverId)
    {
        // Each listed role loses its whole entry, so its next TryGet misses and its permissions
        // are read again; roles not in the list keep theirs.
        foreach (var roleId in roleIds)
            _permissions.TryRemove(roleId, out _);
    }

    public override void Reset() => _permissions.Clear();
}

public sealed class VideoServersPermissionsCache : PermissionsCache<VideoServerId, RolePermissionsDTO<VideoServerPermissionsDTO>>
{
    public VideoServersPermissionsCache(TimeSpan refreshPeriod) : base(refreshPeriod)
    {
    }
}

public sealed class AnalyticsServersPermissionsCache : PermissionsCache<AnalyticsServerId, RolePermissionsDTO<AnalyticsServerPermissionsDTO>>
{
    public AnalyticsServersPermissionsCache(TimeSpan refreshPeriod) : base(refreshPeriod)
    {
    }
}
