/*
 * Adds a server-not-found error with code 404 to the license decoding reports it inherits.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операции конфигурирования сервера
/// </summary>
internal class ServerConfigurationReporter
    : GuardantDecodeErrorReporter, IServerConfigurationReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public ServerConfigurationReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }
    
    /// <summary>
    /// The message carries no server id, unlike the ServerNotFound variants that format one into a
    /// template.
    /// </summary>
    public void ServerNotFound() => AddError(Resource.ServerNotFound, 404);
}
