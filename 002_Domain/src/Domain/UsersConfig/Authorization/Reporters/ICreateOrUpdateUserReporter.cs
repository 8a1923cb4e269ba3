/*
 * Combines the user and user-group reporters and adds a callback for a user name that is already
 * taken.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface ICreateOrUpdateUserReporter : IUserOperationReporter, IUserGroupOperationReporter
{
    void UserWithTheSameNameAlreadyExist(UserName name);
}
