/*
 * Reporter for collecting a role's users, with an IsSuccess flag the caller can read afterwards.
 */
namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface ISearchAllUsersForRoleReporter : IRolesOperationReporter
{
    bool IsSuccess { get; }
}
