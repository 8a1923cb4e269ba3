using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Аутентифицированный пользователь и его роль (права)
/// </summary>
public sealed record AuthenticatedUser<TRole>(UserIdentity Identity, TRole Role);
