using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операции добавления конфигурации
/// </summary>
internal class AddConfigurationReporter
    : GuardantDecodeErrorReporter, IAddConfigurationReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public AddConfigurationReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void ConfigurationAlreadyExist() => AddError(Resource.ConfigurationAlreadyExist, 409);
}
