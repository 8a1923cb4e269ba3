/*
 * Reporter for an operation on a user group; it adds a report for a missing group.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IUserGroupOperationReporter : IRepositoryReporter
{
    void UserGroupNotFound();
}
