/*
 * Reporter for moving a user into a group; it can report a missing user or a missing group.
 */
namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IMoveUserToGroupReporter : IUserOperationReporter, IUserGroupOperationReporter
{
}
