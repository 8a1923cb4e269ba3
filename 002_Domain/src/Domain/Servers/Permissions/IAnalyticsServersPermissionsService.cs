/*
 * Analytics variant of the servers permissions service. It adds two per-user lookups on one
 * server: the composed permissions and a list of permission entries. The composed result is
 * nullable, so it may carry no value. Both lookups take an operation reporter.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public interface IAnalyticsServersPermissionsService : IServersPermissionsService<AnalyticsServerId>
{
    Task<AnalyticsServerPermissions?> TryGetServerPermissionsCompositionAsync(UserId userId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<ServerPermissionsListEntry<AnalyticsServerPermissions>>> TryGetServerPermissionsListAsync(UserId userId,
        AnalyticsServerId serverId, IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken);
}
