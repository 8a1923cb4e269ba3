using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов компоновщика запросов к репозиторию
/// </summary>
internal class QueryBuilderReporter : RepositoryReporter, IQueryBuilderReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public QueryBuilderReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void BuildQueryError(string msg) => AddWarning(
        string.Format(Resource.BuildDatabaseQueryError, msg));
}
