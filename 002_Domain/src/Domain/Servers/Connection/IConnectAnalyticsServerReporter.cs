/*
 * Error callbacks for connecting to an analytics server. Each one names the server id, and all
 * except OperationCanceled also give the address used. The two format callbacks receive the raw id
 * or version string that was reported as invalid. The reporter itself is disposable.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectAnalyticsServerReporter : IDisposable
{
    void OperationCanceled(AnalyticsServerId serverId);
    void JwtAuthError(AnalyticsServerId serverId, ServerAddress serverAddress, string message);
    void GetServerInfoError(AnalyticsServerId serverId, ServerAddress serverAddress, string message);
    void GetServerIdInvalidFormat(AnalyticsServerId serverId, ServerAddress serverAddress, string idString);
    void GetApiVersionInvalidFormat(AnalyticsServerId serverId, ServerAddress serverAddress, string versionString);
    void GetKeyError(AnalyticsServerId serverId, ServerAddress serverAddress, string message);
    void AuthKeyIsNullError(AnalyticsServerId serverId, ServerAddress serverAddress);
    void UpdateTitlesError(AnalyticsServerId serverId, ServerAddress serverAddress, string message);
}
