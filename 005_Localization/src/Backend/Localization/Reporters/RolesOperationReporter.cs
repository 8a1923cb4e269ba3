using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операций с ролями
/// </summary>
internal class RolesOperationReporter : RepositoryReporter, IRolesOperationReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public RolesOperationReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void RoleNotFound(RoleId roleId) => AddError(
        string.Format(Resource.RoleNotFoundTemplate, roleId), 404);
}
