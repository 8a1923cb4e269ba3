/*
 * Reports failed sends of an approval or a refusal as code 500 errors and logs a successful
 * approval at trace level. The constructor has no defaults, so callers must give the log level and
 * the scope.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов протокола передачи разрешения
/// </summary>
internal class SendApproveReporter : CommonReporter, ISendApproveReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public SendApproveReporter(ILogger logger, IErrorsCollector? errors, LogLevel logLevel, IDisposable? logScope)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void SendApproveError(Exception? exception = null)
    {
        // With an exception, the overload that hands it to the logger is used; without one, only
        // the message is recorded.
        if (exception is not null)
        {
            AddError(Resource.SendApproveError, exception, 500);
            return;
        }

        AddError(Resource.SendApproveError, 500);
    }

    /// <inheritdoc />
    public void SendRefuseError(Exception exception) => AddError(
        Resource.SendRefuseError,
        exception,
        500);

    /// <inheritdoc />
    public void TraceSendApproveSuccess() => Trace(Resource.SendApproveSuccess);
}
