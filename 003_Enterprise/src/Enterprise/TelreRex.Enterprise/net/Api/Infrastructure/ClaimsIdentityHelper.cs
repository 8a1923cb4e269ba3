/*
 * These extension methods turn an authenticated ClaimsPrincipal into domain user identifiers,
 * preferring the NameIdentifier claim parsed as a Guid. The async variant needs an identity name.
 * It falls back to a lookup by that name through the authentication service when the claim is
 * absent or not a Guid. The synchronous variant reads only the claim.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal static class ClaimsIdentityHelper
{
    public static async Task<UserIdentity?> TryGetUserFromClaimsOrRepository(
        this ClaimsPrincipal user,
        IAuthenticationService authenticationService,
        IUserOperationReporter reporter,
        CancellationToken cancellationToken)    
    {
        var identityName = user.Identity?.Name;
        // A principal without a name returns null before any claim is read or lookup made.
        if (identityName is null)
            return null;

        var userName = UserName.Parse(identityName);

        var userIdString = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
        if (userIdString is not null)
        {
            if (Guid.TryParse(userIdString, out var guid))
                return new UserIdentity(new UserId(guid), userName);
        }

        // This is reached when the claim is missing or not a valid Guid. A null result from the
        // service becomes null here.
        var user1 = await authenticationService.TryGetUserByNameAsync(userName, reporter, cancellationToken);
        return user1?.Identity;
    }

    public static bool TryGetUserId(this ClaimsPrincipal user, [NotNullWhen(true)] out UserId? userId)
    {
        var userIdString = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
        if (userIdString is not null)
        {
            if (Guid.TryParse(userIdString, out var guid))
            {
                userId = new UserId(guid);
                return true;
            }
        }

        userId = null;
        return false;
    }
}
