/*
 * Reporter for operations on many users; UserNotFound names the missing user by login or by id.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IUsersOperationReporter : IGuardantDecodeErrorReporter
{
    void UserNotFound(UserName userName);
    void UserNotFound(UserId userId);
}
