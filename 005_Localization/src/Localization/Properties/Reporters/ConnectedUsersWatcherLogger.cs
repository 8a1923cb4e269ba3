/*
 * Logs failures to fetch connected clients, and owns an optional log scope that Dispose ends.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Servers.Connection;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class ConnectedUsersWatcherLogger: IConnectedUsersWatcherLogger
  {
    private readonly ILogger _logger;
    private readonly IDisposable? _logScope;

    public ConnectedUsersWatcherLogger(
      ILogger logger, 
      IDisposable? logScope = default)
    {
      _logger = logger;
      _logScope = logScope;
    }

    public void Dispose()
    {
      // The null-conditional call means a logger built without a scope disposes nothing.
      _logScope?.Dispose();
    }

    public void GetConnectedClientsError(Exception exception)
    {
      // Writes a fixed error text at Error level.
      _logger.LogError("Getting connected clients failed.");
    }
  }
}
