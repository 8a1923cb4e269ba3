/*
 * Reporter for searching a user's roles; it reports missing roles as well as a missing user.
 */
namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface ISearchAllRolesForUserReporter : IRolesOperationReporter, IUserOperationReporter
{
}
