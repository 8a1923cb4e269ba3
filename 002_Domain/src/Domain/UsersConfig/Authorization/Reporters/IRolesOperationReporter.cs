using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Passes the id, so a multi-role call can name which role was missing.
/// </summary>
public interface IRolesOperationReporter : IRepositoryReporter
{
    /// <summary>
    /// Роль не найдена в репозитории, переданном методу
    /// </summary>
    void RoleNotFound(RoleId roleId);
}
