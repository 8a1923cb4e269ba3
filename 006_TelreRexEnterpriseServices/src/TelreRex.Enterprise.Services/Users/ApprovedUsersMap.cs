/*
 * Tracks, for each user, the servers they are approved on and the permissions held on each, as a
 * concurrent map from user to a concurrent map from server to permissions. AddOrUpdate creates a
 * user's inner map on first use, while TryUpdate only changes users already present. When a
 * removal takes a user's last server, the user's whole entry is dropped. OnUserDisconnected drops
 * all of a user's approvals at once.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.Users;

public class ApprovedUsersMap<TId, TPermissions> : IApprovedUsersMap<TId, TPermissions> where TId: IServerId
{
    public IReadOnlyList<TId> GetConnectedServers(UserId userId)
    {
        if (!_map.TryGetValue(userId, out var dict))
        {
            return Array.Empty<TId>();
        }

        // ToList copies the keys into a new list, so the caller holds a snapshot that later
        // changes to the map do not alter.
        return dict.Keys.ToList();
    }

    public void AddOrUpdate(UserId userId, TId serverId, TPermissions permissions)
    {
        // The add factory runs only when the user has no entry; otherwise the update branch
        // changes the existing inner map in place and returns that same map.
        _map
            .AddOrUpdate(userId, _ =>
            {
                var value = new ConcurrentDictionary<TId, TPermissions>();
                value.TryAdd(serverId, permissions);
                return value;
            },
            (_, dict) =>
            {
                dict.AddOrUpdate(serverId, permissions, (_, _) => permissions);
                return dict;
            });
    }

    public void TryUpdate(UserId userId, TId serverId, TPermissions permissions)
    {
        if(_map.TryGetValue(userId, out var dict))
        {
            // For a user with no entry this does nothing, but for a known user it also adds a
            // server that is not yet listed.
            dict.AddOrUpdate(serverId, permissions, (_, _) => permissions);
        }
    }

    public void RemoveServer(TId serverId)
    {
        // ConcurrentDictionary allows removal while it is being enumerated, so users can be
        // dropped inside this loop.
        foreach (var (userId, permissionsMap) in _map)
        {
            RemoveServerForUser(serverId, userId, permissionsMap);
        }
    }

    public bool TryGetPermissions(UserId userId, TId serverId, [NotNullWhen(true)] out TPermissions? permissions)
    {
        if (_map.TryGetValue(userId, out var dict) && dict.TryGetValue(serverId, out permissions))
        {
            return true;
        }

        permissions = default;
        return false;
    }

    public void OnUserDisconnected(UserId userId)
    {
        _map.TryRemove(userId, out var _);
    }

    public void Remove(UserId userId, TId serverId)
    {
        if (_map.TryGetValue(userId, out var map))
        {
            RemoveServerForUser(serverId, userId, map);
        }
    }

    private void RemoveServerForUser(TId serverId, UserId userId, ConcurrentDictionary<TId, TPermissions> permissionsMap)
    {
        // The user is dropped only if this call removed the server and the inner map is then
        // empty: with servers A and B, removing A keeps the user, and removing B afterwards drops
        // them.
        if (permissionsMap.TryRemove(serverId, out var _) && permissionsMap.Count == 0)
        {
            _map.TryRemove(userId, out var _);
        }
    }

    private readonly ConcurrentDictionary<UserId, ConcurrentDictionary<TId, TPermissions>> _map = new();
}
