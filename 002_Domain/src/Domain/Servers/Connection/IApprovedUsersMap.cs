/*
 * Per-user, per-server permissions lookup. TryGetPermissions guarantees a non-null value when it
 * returns true. OnUserDisconnected is the hook for a user leaving.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IApprovedUsersMap<TId, TPermissions> where TId : IServerId
{
    bool TryGetPermissions(UserId userId, TId serverId, [NotNullWhen(true)] out TPermissions permissions);

    void TryUpdate(UserId userId, TId serverId, TPermissions permissions);

    IReadOnlyList<TId> GetConnectedServers(UserId userId);

    void OnUserDisconnected(UserId userId);
}
