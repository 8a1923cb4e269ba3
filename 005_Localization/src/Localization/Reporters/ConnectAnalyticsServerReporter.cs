/*
 * Reports failures of connecting to an analytics server through the CommonReporter base. The base
 * receives one fixed errors collector, a log level that defaults to Error and an optional log
 * scope. Each method builds the same localized texts as the watcher logger and passes them to
 * AddError with a numeric code: 400 for the JWT failure and 500 for the rest.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization.Properties;

using System;

namespace TelreRex.Enterprise.Localization.Reporters;

internal class ConnectAnalyticsServerReporter : CommonReporter, IConnectAnalyticsServerReporter
{
  public ConnectAnalyticsServerReporter (
    ILogger logger,
    IErrorsCollector errors,
    LogLevel logLevel = LogLevel.Error,
    IDisposable logScope = null) : base (logger, errors, logLevel, logScope) { }

  /// <summary>
  /// Forwards to the parameterless OperationCanceled overload, so the server id does not appear in
  /// the report.
  /// </summary>
  public void OperationCanceled (AnalyticsServerId serverId) { OperationCanceled (); }

  public void JwtAuthError (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string message)
  {
    // The id, not the address, goes in parentheses here.
    string error = $"{ Resource.AnalyticsServersWatcher_JwtAuthError } ({serverId}): {message}";
    AddError (error, 400);
  }

  public void GetServerInfoError (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string message)
  {
    // Names the server address rather than its id.
    string error = $"{ Resource.AnalyticsServersWatcher_GetServerInfoError } ({ serverAddress }): { message }";
    AddError (error, 500);
  }

  public void GetServerIdInvalidFormat (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string idString)
  {
    string error = $"{ Resource.AnalyticsServersWatcher_GetServerIdInvalidFormat } ({ serverAddress }) '{ idString }'";
    AddError (error, 500);
  }

  public void GetApiVersionInvalidFormat (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string versionString)
  {
    string error = $"{ Resource.AnalyticsServersWatcher_GetApiVersionInvalidFormat } ({ serverAddress }) '{ versionString }'";
    AddError (error, 500);
  }

  public void GetKeyError (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string message)
  {
    string error = $"{ Resource.AnalyticsServersWatcher_GetKeyError } ({serverId}): { message }";
    AddError (error, 500);
  }

  public void AuthKeyIsNullError (AnalyticsServerId serverId, ServerAddress serverAddress)
  {
    string error = $"{ Resource.AnalyticsServersWatcher_KeyIsNullError } ({serverId})";
    AddError (error, 500);
  }

  public void UpdateTitlesError (
    AnalyticsServerId serverId,
    ServerAddress serverAddress,
    string message)
  {
    // serverId fills any {0} placeholder in the resource text before ": " and the message are
    // appended.
    string localizedInfo = string.Format (
      Resource.AnalyticsServersWatcher_UpdateTitlesError, serverId) + ": " + message;
    AddError (localizedInfo, 500);
  }
}
