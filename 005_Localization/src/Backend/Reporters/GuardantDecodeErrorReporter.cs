using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов об ошибках лицензии.
/// </summary>
internal class GuardantDecodeErrorReporter : GuardantErrorReporter, IGuardantDecodeErrorReporter
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public GuardantDecodeErrorReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }
    /// <inheritdoc />
    public void DemoModeDataDetected() => AddError(
        Resource.GuardantError_DemoModeDataDetected,
        500);

    /// <inheritdoc />
    public void KeyModeDataDetected() => AddError(
        Resource.GuardantError_KeyModeDataDetected,
        500);

    /// <inheritdoc />
    public void UnknownEncodeMethod(int methodCode) => AddError(
        string.Format(Resource.GuardantError_UnknownEncodeMethod, methodCode),
        500);
}
