using System;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов создания токена сервера
/// </summary>
internal class CreateTokenReporter : CommonReporter, ICreateTokenReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public CreateTokenReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void CreateTokenError(Exception ex) => AddError(Resource.CreateTokenError + $" ({ex.Message})", 500);
}
