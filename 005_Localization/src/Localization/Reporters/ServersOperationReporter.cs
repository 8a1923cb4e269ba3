using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операций с серверами
/// </summary>
internal class ServersOperationReporter<TId> : RepositoryReporter, IServersOperationReporter<TId>
    where TId : IServerId
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public ServersOperationReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void ServerNotFound(TId serverId) => AddError(
        string.Format(Resource.ServerNotFoundTemplate, serverId),
        404);
}
