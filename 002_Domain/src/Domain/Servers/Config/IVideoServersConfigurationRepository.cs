/*
 * Binds the generic configuration repository to video server types. It adds one operation that
 * stores a server's public key as raw bytes.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IVideoServersConfigurationRepository : IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>
{
    Task<bool> TryUpdatePublicKeyAsync(VideoServerId serverId, byte[] publicKey, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken);
}
