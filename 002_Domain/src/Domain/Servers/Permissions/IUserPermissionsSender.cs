/*
 * Sends a new permissions value for one server to a user. Both type parameters are contravariant,
 * so a sender for broader types can serve narrower ones.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public interface IUserPermissionsSender<in TId, in TPermissions> where TId : IServerId
{
    Task SendPermissionsAsync(UserIdentity userIdentity, TId serverId, TPermissions newPermissions, CancellationToken cancellationToken);
}
