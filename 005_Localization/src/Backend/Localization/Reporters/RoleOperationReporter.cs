using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операций с ролью
/// </summary>
internal class RoleOperationReporter : RepositoryReporter, IRoleOperationReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public RoleOperationReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }


    /// <inheritdoc />
    public void RoleNotFound() => AddError(Resource.RoleNotFound, 404);
}
