using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операций с правами доступа на сервере
/// </summary>
internal class ServerPermissionsOperationReporter<TId> : ServerOperationReporter<TId>, IServerPermissionsOperationReporter<TId>
    where TId : IServerId
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public ServerPermissionsOperationReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void RoleNotFound(RoleId roleId) =>
        AddError(string.Format(Resource.RoleNotFoundTemplate, roleId), 500);
}
