/*
 * Empty marker requirement that authorization policies and handlers can refer to.
 */
using Microsoft.AspNetCore.Authorization;

namespace TelreRex.Enterprise.Api.Infrastructure;

public class AdminRoleRequirements: IAuthorizationRequirement
{
}
