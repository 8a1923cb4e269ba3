/*
 * Access checks for servers of one id type, each offered in two forms: by user id, or by an
 * explicit list of role ids. Single-server checks return a bool, and the list filters return the
 * allowed servers from the given list. The user-id forms take composition reporters, and the
 * role-id forms take operation reporters.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public interface IServersPermissionsService<TId> where TId : IServerId
{
    Task<bool> IsServerAllowedAsync(UserId userId, TId serverId, IServerPermissionsCompositionReporter<TId> reporter,
        CancellationToken cancellationToken);

    Task<bool> IsServerAllowedAsync(IReadOnlyList<RoleId> roleIds, TId serverId, IServerPermissionsOperationReporter<TId> reporter, CancellationToken cancellationToken);
    Task<IReadOnlyList<TId>> FilterAllowedServersAsync(UserId userId, IReadOnlyList<TId> servers, IServersPermissionsCompositionReporter<TId> reporter, CancellationToken cancellationToken);
    Task<IReadOnlyList<TId>> FilterAllowedServersAsync(IReadOnlyList<RoleId> roleIds, IReadOnlyList<TId> servers, IServersPermissionsOperationReporter<TId> reporter,
        CancellationToken cancellationToken);
}
