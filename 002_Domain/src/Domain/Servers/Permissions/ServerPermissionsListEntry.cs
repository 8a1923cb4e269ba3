/*
 * Pairs a permissions value of type T with a role identity.
 */
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public sealed record ServerPermissionsListEntry<T>(T Permissions, RoleIdentity Role);
