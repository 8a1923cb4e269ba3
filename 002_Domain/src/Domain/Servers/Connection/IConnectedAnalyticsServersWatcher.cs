/*
 * Extends the generic connected-servers watcher with analytics-specific operations. These cover
 * connecting by address and password, disconnecting by id, and looking up server info and key.
 * They also open an event source for one server and refresh titles.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedAnalyticsServersWatcher : IConnectedServersWatcher<AnalyticsServerId>
{
    bool TryGetServerInfo(AnalyticsServerId serverId, [NotNullWhen(true)] out AnalyticsServerInfo serverInfo);
    bool TryGetKey(AnalyticsServerId serverId, out byte[] key);

    /// <summary>
    /// Besides the reporter for callbacks, takes a delegate that returns a list of error strings.
    /// </summary>
    Task<AnalyticsServerDescription> TryConnectAsync(
        ServerAddress address,
        string password,
        IConnectAnalyticsServerReporter reporter,
        Func<IReadOnlyList<string>> getReporterErrors,
        CancellationToken cancellationToken);

    void TryDisconnect(AnalyticsServerId serverId);
    IAnalyticsEventsSource<AnalyticsServerId> SubscribeForEvents(AnalyticsServerId serverId, EventsSubscribeRequest request, IEventsSourceLogger reporter);
    Task UpdateTitles(CancellationToken cancellationToken);
}
