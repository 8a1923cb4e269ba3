/*
 * Reporter for permission operations on many servers that can also name a missing role.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IServersPermissionsOperationReporter<TId> : IServersOperationReporter<TId> where TId : IServerId
{
    void RoleNotFound(RoleId roleId);
}
