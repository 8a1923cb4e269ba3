using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов операций с файлами бекапов
/// </summary>
internal class FileOperationReporter : RepositoryReporter, IFileOperationReporter
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public FileOperationReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void FileNotFound(string fileName)
        => AddError(string.Format(Resource.FileFoundError, fileName), 404);

    /// <inheritdoc />
    public void UnknownIOError(IOException exception)
        => AddError(string.Format(Resource.UnknownIOError, exception.Message), 500);
}
