/*
 * Records problems met while watching analytics servers, and each report goes two ways. The
 * localized text is added to the errors collector that the injected function returns for the
 * server id, and then the same text is logged. Messages are built from a resource string plus the
 * server id or address and any detail. The class keeps no state beyond its two dependencies.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;

using System;

namespace TelreRex.Enterprise.Localization.Reporters;

internal class AnalyticsServersWatcherLogger : IAnalyticsServersWatcherLogger
{
  private readonly ILogger _logger;
  /// <summary>
  /// Called on every report to look up the collector for the given server, so errors are kept per
  /// server.
  /// </summary>
  private readonly Func<AnalyticsServerId, IErrorsCollector> _errorsCollectorFetcher;

  public AnalyticsServersWatcherLogger (
    ILogger logger,
    Func<AnalyticsServerId, IErrorsCollector> getErrorsCollector)
  {
    _logger = logger;
    _errorsCollectorFetcher = getErrorsCollector;
  }

  /// <summary>
  /// Releases nothing; the logger and the collectors are supplied from outside and left untouched.
  /// </summary>
  public void Dispose () { }

  public void OperationCanceled (AnalyticsServerId serverId)
  {
    // A null id skips both collecting and logging, so a cancellation with no known server leaves
    // no record.
    if (serverId != null)
    {
      string localizedInfo = Resource.OperationCanceledError;
      _errorsCollectorFetcher (serverId).Add (localizedInfo);
      // Logged at Trace. The localized text is part of the message template, and serverId is its
      // only named placeholder.
      _logger.LogTrace (localizedInfo + " ({serverId})", serverId);
    }
  }

  public void JwtAuthError (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string message)
  {
    string localizedInfo = $"{ Resource.AnalyticsServersWatcher_JwtAuthError } ({serverId}): { message }";
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogWarning ("{localizedInfo} ({serverId})", localizedInfo, serverId);
  }

  public void GetServerInfoError (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string message)
  {
    // This text names the server address, where the JWT and key errors name the id. The null check
    // below guards only the collector, and the warning is always logged.
    string localizedInfo = $"{ Resource.AnalyticsServersWatcher_GetServerInfoError } ({ serverAddress }): { message }";
    if (serverId != null)
    {
      _errorsCollectorFetcher (serverId).Add (localizedInfo);
    }
    _logger.LogWarning ("{localizedInfo} ({serverId})", localizedInfo, serverId);
  }

  public void GetServerIdInvalidFormat (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string idString)
  {
    string localizedInfo = $"{ Resource.AnalyticsServersWatcher_GetServerIdInvalidFormat } ({ serverAddress }) '{ idString }'";
    if (serverId != null)
    {
      _errorsCollectorFetcher (serverId).Add (localizedInfo);
    }
    _logger.LogWarning ("{localizedInfo} ({serverId})", localizedInfo, serverId);
  }

  public void GetApiVersionInvalidFormat (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string versionString)
  {
    string localizedInfo = $"{ Resource.AnalyticsServersWatcher_GetApiVersionInvalidFormat } ({ serverAddress }) '{ versionString }'";
    if (serverId != null)
    {
      _errorsCollectorFetcher (serverId).Add (localizedInfo);
    }
    _logger.LogWarning ("{localizedInfo} ({serverId})", localizedInfo, serverId);
  }

  public void GetKeyError (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string message)
  {
    string localizedInfo = $"{ Resource.AnalyticsServersWatcher_GetKeyError } ({serverId}): { message }";
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogWarning ("{localizedInfo} ({serverId})", localizedInfo, serverId);
  }


  public void AuthKeyIsNullError (AnalyticsServerId serverId, ServerAddress serverAddress)
  {
    string localizedInfo = $"{ Resource.AnalyticsServersWatcher_KeyIsNullError } ({serverId})";
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogWarning (localizedInfo + " ({serverId})", serverId);
  }

  public void UpdateTitlesError (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string message)
  {
    // serverId fills any {0} placeholder in the resource text, and then ": " and the message are
    // appended. For message "timeout" the result ends in ": timeout". Logged at Trace, not
    // Warning.
    string localizedInfo = string.Format (
      Resource.AnalyticsServersWatcher_UpdateTitlesError, serverId) + ": " + message;
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogTrace ("{localizedInfo} ({serverId})", localizedInfo, serverId);
  }

  #region Server update

  public void IdConflict (AnalyticsServerId serverId, AnalyticsServerId connectedId)
  {
    // Shows both ids in quotes, as in 'a' != 'b'. The error is filed under serverId, not under the
    // connected id.
    string localizedInfo = $"{ Resource.AnalyticsServersWatcher_IdConflict } '{ serverId }' != '{ connectedId }'";
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogWarning (localizedInfo + " ({serverId})", serverId);
  }

  public void CheckStatusError (AnalyticsServerId serverId, string message)
  {
    string localizedInfo = Resource.AnalyticsServersWatcher_CheckStatusError + ": " + message;
    _errorsCollectorFetcher (serverId).Add (localizedInfo);
    _logger.LogWarning ("{localizedInfo} ({serverId})", localizedInfo, serverId);
  }

  #endregion
}
