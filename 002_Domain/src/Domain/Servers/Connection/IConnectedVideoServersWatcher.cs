/*
 * Extends the connected-servers watcher for video servers with license counts and approval
 * requests. Pending ServerApproveRequest entries are listed and cleared here. Replies go out
 * through TrySendApproveUnsafeAsync or TrySendRefuseAsync, each addressed by server id and token.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedVideoServersWatcher : IConnectedServersWatcher<VideoServerId>
{
    uint GetNecessaryLicenseCount();

    event Action<IConnectedVideoServersWatcher, ServersListChangedArgs<VideoServerIdentity>> RequestListChanged;
    /// <summary>
    /// Carries a signed int, unlike the unsigned license counts returned elsewhere in this
    /// interface.
    /// </summary>
    event Action<int> LicensedChannelsRemainderChanged;


    bool TryGetServerInfo(VideoServerId serverId, [NotNullWhen(true)] out VideoServerInfo serverInfo);

    IReadOnlyList<ServerApproveRequest> GetRequests();
    void ClearRequests();

    Task<bool> TrySendApproveUnsafeAsync(VideoServerId inn, string token, UserIdentity userIdentity, IServerPermissions permissions,
        CancellationToken cancellationToken);

    Task<bool> TrySendRefuseAsync(VideoServerId inn, string token, UserId userId, UserName userName,
        CancellationToken cancellationToken);

    bool TryGetLicenseApprovedChannelsCount(VideoServerId serverId, out uint licenseApprovedChannels);
}
