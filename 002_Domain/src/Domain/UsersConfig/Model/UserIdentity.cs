/*
 * Pairs a user's id with the login name; as a record, it compares by both values.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public sealed record UserIdentity(UserId Id, UserName UserName);
