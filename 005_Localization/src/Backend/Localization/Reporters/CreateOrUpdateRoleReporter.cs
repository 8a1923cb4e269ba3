using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов создания или обновления роли
/// </summary>
internal class CreateOrUpdateRoleReporter : RoleOperationReporter, ICreateOrUpdateRoleReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public CreateOrUpdateRoleReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

  /// <inheritdoc />
    public void RoleWithTheSameNameAlreadyExist(string name) => AddError(
 string.Format(Resource.RoleAlreadyExist, name),
        409);
}
