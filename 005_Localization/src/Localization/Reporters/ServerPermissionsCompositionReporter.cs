using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов вычисления прав доступа на сервере
/// </summary>
internal class ServerPermissionsCompositionReporter<TId> : ServerPermissionsOperationReporter<TId>, IServerPermissionsCompositionReporter<TId>
    where TId : IServerId
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public ServerPermissionsCompositionReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void GuardantError(string error) => AddError(
        string.Format(Resource.GuardantError, error),
        500);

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

    /// <inheritdoc />
    public void UserNotFound() => AddError(
        Resource.UserNotFound,
        500);
}
