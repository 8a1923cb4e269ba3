/*
 * Reporter that combines server-permission failures with a search of the user's roles, generic
 * over the server id type.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IServerPermissionsCompositionReporter<TId> : IServerPermissionsOperationReporter<TId>, ISearchAllRolesForUserReporter
    where TId : IServerId
{
}
