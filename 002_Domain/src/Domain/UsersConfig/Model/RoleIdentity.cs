/*
 * Pairs a role's id with its name; as a record, it compares by both values.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public sealed record RoleIdentity(RoleId Id, string RoleName);
