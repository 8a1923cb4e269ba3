/*
 * Resolves users for the enterprise service by checking one built-in admin before falling back to
 * the users repository. The constructor builds the admin once from the given id, name and
 * password, and every admin match returns that same instance with the Admin role. Users found in
 * the repository are wrapped with the User role. Lookups by credentials, by id and by name all
 * check the admin first, and the repository is queried only when the admin does not match.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Users;

public class AuthenticationService: IAuthenticationService
{
    public AuthenticationService(IUsersRepository usersRepository, UserId adminId, UserName adminName, string adminPassword)
    {
        _usersRepository = usersRepository;
        _adminPassword = adminPassword;
        _admin = new AuthenticatedUser<EnterpriseRoles>(new UserIdentity(adminId, adminName), EnterpriseRoles.Admin);
    }
    
    public async Task<AuthenticatedUser<EnterpriseRoles>?> TryAuthenticateAsync(UserName name, string password, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        // The admin check is tried only when a non-empty admin password is set. The name may match
        // approximately, but the password must match exactly. If the check fails, the credentials
        // still go to the repository.
        if (_adminPassword != "" && name.IsApproximatelyEqual(_admin.Identity.UserName) && password == _adminPassword)
        {
            return _admin;
        }

        var userIdentity = await _usersRepository.TryAuthenticateAsync(name, password, reporter, cancellationToken);

        return userIdentity != null 
            ? new AuthenticatedUser<EnterpriseRoles>(userIdentity, EnterpriseRoles.User) 
            : null;
    }

    public async Task<AuthenticatedUser<EnterpriseRoles>?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        // An admin id is answered without a repository call, so the admin does not need to exist
        // in the repository.
        if (IsAdmin(userId))
        {
            return _admin;
        }

        var userDescription = await _usersRepository.TryGetUserByIdAsync(userId, reporter, cancellationToken);
        return userDescription != null 
            ? new AuthenticatedUser<EnterpriseRoles>(userDescription.UserIdentity, EnterpriseRoles.User) 
            : null;
    }

    public async Task<AuthenticatedUser<EnterpriseRoles>?> TryGetUserByNameAsync(UserName userName, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        if (IsAdmin(userName))
        {
            return _admin;
        }

        var userDescription = await _usersRepository.TryGetUserByNameAsync(userName, reporter, cancellationToken);
        return userDescription != null 
            ? new AuthenticatedUser<EnterpriseRoles>(userDescription.UserIdentity, EnterpriseRoles.User) 
            : null;
    }

    public bool IsAdmin(UserId userId)
    {
        return userId == _admin.Identity.Id;
    }

    public bool IsAdmin(UserName userName)
    {
        // This is exact equality, unlike the approximate name match used at login, so a name that
        // can log in as admin may still fail this check.
        return userName == _admin.Identity.UserName;
    }

    private IUsersRepository _usersRepository;
    private string _adminPassword;
    private readonly AuthenticatedUser<EnterpriseRoles> _admin;
}
