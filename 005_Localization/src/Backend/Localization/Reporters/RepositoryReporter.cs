using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов любого репозитория
/// </summary>
internal class RepositoryReporter : CommonReporter, IRepositoryReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public RepositoryReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }
    /// <inheritdoc />
    public void ConnectionClosed(Exception ex) => AddError(
        string.Format(Resource.ConnectionClosed, ex.Message), 500);

    /// <inheritdoc />
    public void InsufficientAccessRights(Exception ex) => AddError(
        string.Format(Resource.InsufficientAccessRights, ex.Message), 500);

    /// <inheritdoc />
    public void DatabaseIntegrityViolated(string message) => AddCritical(
        string.Format(Resource.DatabaseIntegrityError, message));
}
