/*
 * Tracks connected users. Callers report connects and disconnects and read the users map. Two
 * change events each pass the watcher itself to subscribers.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedUsersWatcher
{
    event Action<IConnectedUsersWatcher> UsersListChanged;
    event Action<IConnectedUsersWatcher> ConnectedServersOnUserChanged;
    ConnectedUsersInfo GetUsersMap();
    void OnUserConnected(UserId userId);
    void OnUserDisconnected(UserId userId);
}
