using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Роль: идентификатор, свойства и роли, в которые она входит
/// </summary>
public sealed record RoleDescription(RoleIdentity Identity, SubjectProperties Properties, IReadOnlyList<RoleIdentity> MemberOf);

/// <summary>
/// Роль, ее пользователи и входящие в нее роли
/// </summary>
public sealed record RoleGraphEntry(RoleDescription Description, IReadOnlyList<UserIdentity> Users, IReadOnlyList<RoleIdentity> Members);

/// <summary>
/// Новые связи роли: null — без изменений
/// </summary>
public sealed record RoleRelations(IReadOnlyList<RoleId>? ParentRoles, IReadOnlyList<UserId>? Users);

[Flags]
public enum RolesRepositoryCapabilities
{
    None = 0,
    GetRoles = 1,
    UserCreating = 2,
    UserModifying = 4,
    UserSecurityModifying = 8,
    ServerSecurityModifying = 16
}
