/*
 * User group reporter with a callback for a group that still contains children.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IDeleteUserGroupReporter : IUserGroupOperationReporter
{
    void UserGroupContainsChildren();
}
