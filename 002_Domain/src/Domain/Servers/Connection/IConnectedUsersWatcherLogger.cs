/*
 * Disposable logger with one callback for a failure to get connected clients.
 */
using System;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedUsersWatcherLogger : IDisposable
{
    void GetConnectedClientsError(Exception exception);
}
