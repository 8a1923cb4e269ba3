/*
 * Turns domain roles into the SDK API's role identity, keeping only the id and name; a full
 * description loses its properties and parent roles.
 */
using TelreRex.Enterprise.Domain.UsersConfig;
using RoleIdentity = TelreRex.Enterprise.SDK.API.RolesApi.RoleIdentity;

namespace TelreRex.Enterprise.Api.UsersConfig.Converters;

internal static class RolesConverter
{
    internal static RoleIdentity Convert(RoleDescription role) => new(role.Identity.Id, role.Identity.RoleName);

    internal static IReadOnlyList<RoleIdentity> Convert(IReadOnlyList<Domain.UsersConfig.RoleIdentity> roles) =>
        roles.Select(r => new RoleIdentity(r.Id, r.RoleName)).ToList();
}
