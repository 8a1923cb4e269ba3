// TEMP: a minimal copy of the start helper's ClaimsIdentityHelper (issue 8), until branch `start` is merged; then deleted.
using System.Security.Claims;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal static class ClaimsIdentityHelper
{
    public static async Task<UserIdentity?> TryGetUserFromClaimsOrRepository(this ClaimsPrincipal user,
        IAuthenticationService authenticationService, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        var identityName = user.Identity?.Name;
        if (identityName is null)
            return null;

        var userName = UserName.Parse(identityName);
        var userIdString = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
        if (userIdString is not null && Guid.TryParse(userIdString, out var guid))
            return new UserIdentity(new UserId(guid), userName);

        return (await authenticationService.TryGetUserByNameAsync(userName, reporter, cancellationToken))?.Identity;
    }
}
