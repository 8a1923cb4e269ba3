/*
 * Resolves users to AuthenticatedUser values that carry EnterpriseRoles. Lookups go by name and
 * password, by id, or by name, each reporting through a user operation reporter. IsAdmin answers
 * synchronously for either an id or a name.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.System;

public interface IAuthenticationService
{
    Task<AuthenticatedUser<EnterpriseRoles>> TryAuthenticateAsync(UserName name, string password, IUserOperationReporter reporter,
        CancellationToken cancellationToken);

    Task<AuthenticatedUser<EnterpriseRoles>> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken);
    Task<AuthenticatedUser<EnterpriseRoles>> TryGetUserByNameAsync(UserName userName, IUserOperationReporter reporter, CancellationToken cancellationToken);

    bool IsAdmin(UserId userId);
    bool IsAdmin(UserName userName);
}
