using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters;

/// <summary>
/// Класс отчетов сборщика свойств серверов
/// </summary>
internal class ServerPropertiesReaderReporter<TServerId>
    : CommonReporter, IServerPropertiesReaderReporter<TServerId>
    where TServerId : IServerId
{
    /// <inheritdoc />
    public ServerPropertiesReaderReporter(ILogger logger, IErrorsCollector? errors,
        LogLevel logLevel = LogLevel.Error, IDisposable? logScope = null)
        : base(logger, errors, logLevel, logScope)
    {
    }

    /// <inheritdoc />
    public void ServerNotFound(TServerId serverId) => AddError(
        $"{Resource.ServerNotFound} ({serverId})",
        404);

    /// <inheritdoc />
    public void ChannelNotFound(TServerId serverId, uint channelId) => AddError(
        $"{Resource.ChannelNotFound} ({serverId}.[{channelId}])",
        404);

    /// <inheritdoc />
    public void OutPinNotFound(VideoServerId serverId, uint channelId, uint pinId) => AddError(
        $"{Resource.OutPinNotFound} ({serverId}.[{channelId}].[{pinId}])",
        404);

    /// <inheritdoc />
    public void EventNotFound(int eventId) => AddError(
        $"{Resource.UserEventNotFound} ({eventId})",
        404);
}
