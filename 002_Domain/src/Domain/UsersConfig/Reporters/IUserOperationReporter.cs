/*
 * Reporter for an operation on one user; it extends the decode-error reporter with UserNotFound.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IUserOperationReporter : IGuardantDecodeErrorReporter
{
    void UserNotFound();
}
