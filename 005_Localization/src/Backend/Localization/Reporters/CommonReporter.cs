/*
 * Turns each reported condition into a message that goes to an optional errors collector with a
 * numeric code and to a logger. Derived reporters call the protected AddError, AddWarning and
 * AddCritical helpers with a resource string and a code such as 404, 409 or 500. The error log
 * level is fixed at construction, while warnings and critical entries use their own fixed levels.
 * Trace messages go only to the log. Dispose ends the log scope passed to the constructor.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Общий класс отчетов
/// </summary>
internal class CommonReporter : ICommonReporter
{
    private readonly ILogger _logger;
    private readonly IErrorsCollector? _errors;
    /// <summary>
    /// Used by both AddError overloads and OperationCanceled; warnings and critical entries ignore
    /// it.
    /// </summary>
    private readonly LogLevel _logLevel;
    /// <summary>
    /// Only Dispose touches this scope.
    /// </summary>
    private readonly IDisposable? _scope;

    /// <summary>
    /// Конструктор
    /// </summary>
    public CommonReporter(ILogger logger, IErrorsCollector? errors, LogLevel logLevel, IDisposable? logScope)
    {
        _logger = logger;
        _errors = errors;
        _logLevel = logLevel;
        _scope = logScope;
    }

    /// <inheritdoc />
    public void Dispose() => _scope?.Dispose();

    /// <summary>
    /// Добавить ошибку
    /// </summary>
    protected void AddError(string message, int code = 0)
    {
        // With a null collector the message is only logged; the code reaches only the collector,
        // never the log.
        _errors?.Add(message, code);
        _logger.Log(_logLevel, message);
    }

    /// <summary>
    /// Добавить ошибку
    /// </summary>
    protected void AddError(string message, Exception exception, int code = 0)
    {
        _errors?.Add(message, code);
        _logger.Log(_logLevel, exception, message);
    }

    /// <summary>
    /// Добавить предупреждение
    /// </summary>
    protected void AddWarning(string message)
    {
        // Warnings still enter the collector, with code 0, so they sit among the collected errors.
        _errors?.Add(message, 0);
        _logger.Log(LogLevel.Warning, message);
    }

    /// <summary>
    /// Добавить критическую ошибку
    /// </summary>
    protected void AddCritical(string message)
    {
        _errors?.Add(message, 0);
        _logger.Log(LogLevel.Critical, message);
    }

    /// <summary>
    /// Добавить сообщение трассировки
    /// </summary>
    protected void Trace(string message)
    {
        // Bypasses the collector, so trace text never appears among collected errors.
        _logger.LogTrace(message);
    }

    /// <inheritdoc />
    public void OperationCanceled()
    {
        // The collector is marked canceled first, then receives the canceled message with code 0,
        // and the same text is logged at the configured level.
        _errors?.OperationCanceled();
        _errors?.Add(Resource.OperationCanceledError, 0);
        _logger.Log(_logLevel, Resource.OperationCanceledError);
    }

    /// <inheritdoc />
    public void NotImplemented([CallerMemberName] string operationDescription = "")
        => AddError(
            string.Format(Resource.NotImplementedError, operationDescription),
            501);

    /// <inheritdoc />
    public void UnknownError(Exception ex) => AddError(ex.Message, 500);

    /// <inheritdoc />
    public void UnsupportedType(Type type)
        => AddError(
            string.Format(Resource.UnsupportedTypeTemplate, type.Name),
            500);

    /// <inheritdoc />
    public void UnsupportedEnumValue(object value)
        => AddError(
            string.Format(Resource.UnsupportedTypeTemplate, value),
            500);
}
