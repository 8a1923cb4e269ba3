/*
 * Video variant of the servers permissions service. It adds two per-user lookups on one server:
 * the composed ServerPermissions, which uses a composition reporter, and a list of permission
 * entries, which uses an operation reporter.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

public interface IVideoServersPermissionsService : IServersPermissionsService<VideoServerId>
{
    Task<ServerPermissions> TryGetServerPermissionsCompositionAsync(UserId userId, VideoServerId serverId,
        IServerPermissionsCompositionReporter<VideoServerId> reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<ServerPermissionsListEntry<ServerPermissions>>> TryGetServerPermissionsListAsync(UserId userId, VideoServerId serverId,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken);
}
