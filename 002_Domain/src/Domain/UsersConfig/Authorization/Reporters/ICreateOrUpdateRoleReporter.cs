/*
 * Role reporter with a callback naming a role whose name is already taken.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface ICreateOrUpdateRoleReporter : IRoleOperationReporter
{
    void RoleWithTheSameNameAlreadyExist(string name);
}
