/*
 * Logging callbacks for a listener that accepts TCP clients from video servers. Failures to start
 * listening or to accept a client carry only an exception. Per-connection events carry the server
 * id, host and port, and most also carry the title. ServerReadPropertiesError and ConnectionLost
 * omit the title, and ServerAccessDenied adds the access level.
 */
using System;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IUplinkServersListenerLogger
{
    void StartListeningError(Exception exception);
    void UnauthorizedAccess(VideoServerId serverId, string host, ushort port, string title);
    void ConnectError(VideoServerId serverId, string host, ushort port, string title, Exception exception);
    void ServerAccessDenied(VideoServerId serverId, string host, ushort port, string title, AccessLevel accessLevel);
    void ServerReadPropertiesError(VideoServerId serverId, string host, ushort port, Exception exception);
    void AcceptTcpClientError(Exception exception);
    void ConnectionReceived(VideoServerId serverId, string host, ushort port, string title);
    void ConnectionLost(VideoServerId serverId, string host, ushort port);
    void ConnectionConflict(VideoServerId serverId, string host, ushort port, string title);
}
