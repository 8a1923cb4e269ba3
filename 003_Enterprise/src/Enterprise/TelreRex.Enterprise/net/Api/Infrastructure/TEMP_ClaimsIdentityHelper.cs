// TEMP: minimal copy of the start branch's ClaimsIdentityHelper.cs (issue 8); delete on merging main.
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
        if (user.Identity?.Name is not { } name)
            return null;

        var userIdString = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
        if (Guid.TryParse(userIdString, out var guid))
            return new UserIdentity(new UserId(guid), UserName.Parse(name));

        return (await authenticationService.TryGetUserByNameAsync(UserName.Parse(name), reporter, cancellationToken))?.Identity;
    }
}
