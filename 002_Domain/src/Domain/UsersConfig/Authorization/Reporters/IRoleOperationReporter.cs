/*
 * Repository reporter with a role-not-found callback that takes no role id.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IRoleOperationReporter : IRepositoryReporter
{
    void RoleNotFound();
}
