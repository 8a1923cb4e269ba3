/*
 * Authorization handler for the admin policy: it marks the requirement met when the request's user
 * is a server administrator.
 */
using Microsoft.AspNetCore.Authorization;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;

namespace TelreRex.Enterprise.Api.Infrastructure;

/// <summary>
/// Политика администратора: пользователь токена (по id) или Negotiate (по имени) - администратор сервера
/// </summary>
public class AdminRoleRequirementsHandler(IAuthenticationService authenticationService) : AuthorizationHandler<AdminRoleRequirements>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, AdminRoleRequirements requirement)
    {
        // A user id claim takes precedence: if one is present, only that id is checked. Otherwise
        // the identity's name is parsed and checked. With neither, Succeed is never called, so the
        // requirement stays unmet unless another handler meets it.
        if (context.User.TryGetUserId(out UserId? userId)
                ? authenticationService.IsAdmin(userId.Value)
                : context.User.Identity?.Name is { } name && authenticationService.IsAdmin(UserName.Parse(name)))
            context.Succeed(requirement);

        return Task.CompletedTask;
    }
}
