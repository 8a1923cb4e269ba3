/*
 * User group reporter with a callback naming a group whose name is already taken.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface ICreateOrUpdateUserGroupReporter : IUserGroupOperationReporter
{
    void UserGroupWithTheSameNameAlreadyExist(string name);
}
