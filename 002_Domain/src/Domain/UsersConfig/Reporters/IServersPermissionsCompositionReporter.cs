/*
 * Reporter for permission operations on many servers that can also report a missing user.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IServersPermissionsCompositionReporter<TId> : IServersPermissionsOperationReporter<TId>, IUserOperationReporter
    where TId : IServerId
{
}
