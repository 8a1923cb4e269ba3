/*
 * Extends the analytics connect reporter with two callbacks: one for a conflict between two server
 * ids, one for a status-check error message.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IAnalyticsServersWatcherLogger : IConnectAnalyticsServerReporter
{
    void IdConflict(AnalyticsServerId serverId, AnalyticsServerId connectedId);
    void CheckStatusError(AnalyticsServerId serverId, string message);
}
