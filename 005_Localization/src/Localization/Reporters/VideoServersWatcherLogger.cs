/*
 * Logs the life of video server connections: the listener starting, connect and authentication,
 * disconnect, user notifications and version checks. Events tied to one server add their localized
 * text to that server's errors collector before logging. Listener-wide failures, received
 * connections and notification failures are only logged. Levels run from Trace for connection
 * events to Error for exceptions, and exception details reach the logger but never the collector.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

using System;

namespace TelreRex.Enterprise.Localization.Reporters;

internal sealed class VideoServersWatcherLogger :
  IVideoServersWatcherLogger
{
  private readonly ILogger _logger;
  /// <summary>
  /// Resolved on each reporting call to reach the collector of the server named in the event.
  /// </summary>
  private readonly Func<VideoServerId, IErrorsCollector> _errorsCollectorFetcher;

  public VideoServersWatcherLogger (
    ILogger logger,
    Func<VideoServerId, IErrorsCollector> getErrorsCollector)
  {
    _logger = logger;
    _errorsCollectorFetcher = getErrorsCollector;
  }

  # region IUplinkServersListenerLogger

  /// <summary>
  /// exception.Message fills any {0} in the resource text, and the exception itself is also passed
  /// to the logger. exception must not be null.
  /// </summary>
  public void StartListeningError (Exception exception)
  {
    _logger.LogError (
      exception,
      string.Format (
        Resource.ListenerLogger_StartListeningError,
        exception.Message));
  }

  #endregion

  #region IVideoServerWatcherLogger

  #region Server connect

  public void UnauthorizedAccess (
    VideoServerId serverId,
    string host,
    ushort port,
    string title)
  {
    string localizedInfo = Resource.ListenerLogger_ServerAuthentificationError;
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogWarning (
      localizedInfo +
      " ({serverId}, {host}:{port}, '{title}')",
      serverId,
      host,
      port,
      title);
  }

  public void ConnectError (
    VideoServerId serverId,
    string host,
    ushort port,
    string title,
    Exception exception)
  {
    string localizedInfo = Resource.ListenerLogger_ConnectError;
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    // The exception message is joined into the template, so it shows in the log text, while the
    // collector entry stays the bare resource string.
    _logger.LogError (
      exception,
      localizedInfo + ": " + exception.Message + "  ({serverId}, {host}:{port}, '{title}')",
      serverId,
      host,
      port,
      title);
  }

  public void ServerAccessDenied (
    VideoServerId serverId,
    string host,
    ushort port,
    string title,
    AccessLevel accessLevel)
  {
    string localizedInfo = Resource.ListenerLogger_ServerAccessDenied;
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    // Logged at Information with the access level attached, though the denial is still added to
    // the server's errors.
    _logger.LogInformation (
      localizedInfo + " ({serverId}, {host}:{port}, '{title}', {accessLevel})",
      serverId,
      host,
      port,
      title,
      accessLevel);
  }

  public void ServerReadPropertiesError (
    VideoServerId serverId,
    string host,
    ushort port,
    Exception exception)
  {
    string localizedInfo = Resource.ListenerLogger_ServerReadPropertiesError;
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogError (
      exception,
      localizedInfo + " ({serverId}, {host}:{port})",
      serverId,
      host,
      port);
  }

  public void AcceptTcpClientError (Exception exception)
  {
    // Takes no server id, so nothing is collected; the failure is logged at Information with the
    // message formatted in.
    _logger.LogInformation (
      exception,
      string.Format (
        Resource.AcceptTcpClientError,
        exception.Message));
  }

  #endregion

  #region Server disconnect

  public void ConnectionReceived (
    VideoServerId serverId,
    string host,
    ushort port,
    string title)
  {
    string localizedInfo = Resource.ListenerLogger_ConnectionReceived;
    _logger.LogTrace (
      localizedInfo +
      " ({serverId}, {host}:{port}, '{title}')",
      serverId,
      host,
      port,
      title);
  }

  #endregion

  public void ConnectionLost (VideoServerId serverId, string host, ushort port)
  {
    string localizedInfo = Resource.ListenerLogger_ConnectionLost;
    // Unlike a received connection, a lost one is added to the server's errors, though it is
    // logged only at Trace.
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogTrace (
      localizedInfo + " ({serverId}, {host}:{port})",
      serverId,
      host,
      port);
  }

  public void ConnectionConflict (
    VideoServerId serverId,
    string host,
    ushort port,
    string title)
  {
    string localizedInfo = Resource.ListenerLogger_ConnectionConflict;
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogTrace (localizedInfo +
      " ({serverId}, {host}:{port}, '{title}')",
      serverId,
      host,
      port,
      title);
  }

  public void InvalidKey (VideoServerId serverId, string host, ushort port, string title)
  {
    string localizedInfo = Resource.ListenerLogger_InvalidKey;
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogTrace (localizedInfo +
      " ({serverId}, {host}:{port}, '{title}')",
      serverId,
      host,
      port,
      title);
  }

  public void InvalidSignature (
    VideoServerId serverId,
    string host,
    ushort port,
    string title)
  {
    string localizedInfo = Resource.ListenerLogger_InvalidSignature;
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogTrace (localizedInfo +
      " ({serverId}, {host}:{port}, '{title}')",
      serverId,
      host,
      port,
      title);
  }


  public void UpgradedPermissionsSendingError(
    VideoServerId serverId,
    UserIdentity user,
    Exception exception)
  {
    // Neither the server id nor the user reaches the log or the collector; only the exception and
    // the fixed resource text are logged.
    _logger.LogError (
      exception,
      Resource.UpgradedPermissionsSendingError);
  }

  #region Server remove

  public void RemoveUserNotificationError (
    VideoServerId serverId,
    UserIdentity user,
    Exception exception)
  {
    // The resource string serves as the message template, with the user's name as its single
    // argument, so user must not be null.
    _logger.LogError (
      exception,
      Resource.RemoveUserNotificationErrorTemplate,
      user.UserName);
  }

  #endregion

  #region Server update

  public void OutdatedVersionWarning (VideoServerId serverId, string serverVersion)
  {
    // serverVersion fills any {0} in the resource text, so "1.2" appears where the placeholder
    // stood; the same string is collected and traced.
    string localizedInfo = string.Format (
      Resource.OutdatedVersionWarning, serverVersion);
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogTrace (localizedInfo + " ({serverId})", serverId);
  }

  #endregion
  #endregion
}
