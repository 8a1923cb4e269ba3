// TEMP: stands for the start branch's ClaimsIdentityHelper (Api/Infrastructure) until main has it; deleted at that merge.
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal static class ClaimsIdentityHelper
{
    public static Task<UserIdentity?> TryGetUserFromClaimsOrRepository(this ClaimsPrincipal user, IAuthenticationService authenticationService,
        IUserOperationReporter reporter, CancellationToken cancellationToken) => throw new NotImplementedException();

    public static bool TryGetUserId(this ClaimsPrincipal user, [NotNullWhen(true)] out UserId? userId) => throw new NotImplementedException();
}
