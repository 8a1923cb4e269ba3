using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов об ошибках лицензии.
/// </summary>
internal class GuardantErrorReporter : RepositoryReporter, IGuardantErrorReporter
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public GuardantErrorReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void GuardantError(string error) => AddError(
        string.Format(Resource.GuardantError, error),
        500);
}
