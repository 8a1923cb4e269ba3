/*
 * Extends the uplink listener logger with video-server callbacks. These cover an invalid key or
 * signature on a connection and failures sending upgraded permissions or a removal notice to a
 * user. There is also an outdated-version warning carrying the server's version string.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IVideoServersWatcherLogger : IUplinkServersListenerLogger
{
    void InvalidKey(VideoServerId serverId, string host, ushort port, string title);
    void InvalidSignature(VideoServerId serverId, string host, ushort port, string title);
    void UpgradedPermissionsSendingError(VideoServerId serverId, UserIdentity user, Exception exception);
    void RemoveUserNotificationError(VideoServerId serverId, UserIdentity user, Exception exception);
    void OutdatedVersionWarning(VideoServerId serverId, string serverVersion);
}
