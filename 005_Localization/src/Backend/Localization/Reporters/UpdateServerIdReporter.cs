/*
 * Reports the outcomes of updating a server id on an existing configuration: a conflict when the
 * configuration already exists (409) and a missing server (404). These sit on top of the inherited
 * license decoding errors.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операции обновления конфигурации
/// </summary>
internal class UpdateServerIdReporter
    : GuardantDecodeErrorReporter, IUpdateIdOnExistingConfigurationReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public UpdateServerIdReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void ConfigurationAlreadyExist() => AddError(Resource.ConfigurationAlreadyExist, 409);
    /// <summary>
    /// Same message and code as ServerConfigurationReporter.ServerNotFound, with no server id in
    /// the text.
    /// </summary>
    public void ServerNotFound() => AddError(Resource.ServerNotFound, 404);
}
