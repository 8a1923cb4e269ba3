using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.Entities;

/// <summary>
/// Права роли на серверы одного вида: по значению атрибута LDAP (JSON) на сервер
/// </summary>
public sealed record RolePermissionsDTO<TServerPermissionsDTO>(RoleIdentity RoleIdentity, IReadOnlyList<TServerPermissionsDTO> ServerPermissions);

public interface IServerPermissionsDTO
{
}
