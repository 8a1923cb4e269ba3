/*
 * Reporter for an operation on one server that can also name a role that was not found.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IServerPermissionsOperationReporter<TId> : IServerOperationReporter<TId> where TId : IServerId
{
    void RoleNotFound(RoleId roleId);
}
