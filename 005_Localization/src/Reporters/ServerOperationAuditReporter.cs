using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операций с сервером
/// </summary>
internal class ServerOperationAuditReporter<TId> : RepositoryReporter, IServerOperationReporter<TId>
    where TId : IServerId
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public ServerOperationAuditReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }
    
    /// <inheritdoc />
    public void ServerNotFound()
    {
        // НЕ ДОЛЖНО БЫТЬ В ОТЧЕТЕ.
    }
}
