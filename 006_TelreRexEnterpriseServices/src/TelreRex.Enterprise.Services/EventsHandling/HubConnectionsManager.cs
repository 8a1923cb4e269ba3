/*
 * Maps hub connection ids to the user identity behind each connection. It keeps those identities
 * current when the users repository reports changed user properties, subscribing in the
 * constructor and unsubscribing in Dispose.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.EventsHandling;

public sealed class HubConnectionsManager : IDisposable, IHubConnectionsManager
{
    private readonly IUsersRepository _usersRepository;
    private readonly ConcurrentDictionary<string, UserIdentity> _connections = new();

    public HubConnectionsManager(IUsersRepository usersRepository)
    {
        _usersRepository = usersRepository;
        _usersRepository.UserPropertiesChanged += UsersRepositoryOnUserPropertiesChanged;
    }

    public void Dispose()
    {
        _usersRepository.UserPropertiesChanged -= UsersRepositoryOnUserPropertiesChanged;
    }

    /// <summary>
    /// Adding an existing connection id overwrites its user.
    /// </summary>
    public void AddUserConnection(string connectionId, UserIdentity user) => _connections[connectionId] = user;

    public bool RemoveUserConnection(string connectionId, [NotNullWhen(true)] out UserIdentity? user) => _connections.TryRemove(connectionId, out user);

    public bool TryGetUser(string connectionId, [NotNullWhen(true)] out UserIdentity? user) => _connections.TryGetValue(connectionId, out user);

    private void UsersRepositoryOnUserPropertiesChanged(UserDescription userDescription)
    {
        foreach (var (connectionId, storedUser) in _connections)
        {
            // An entry is replaced only when the name changed. TryUpdate compares against
            // storedUser, so an entry changed concurrently is left as it is.
            if (storedUser.Id == userDescription.UserIdentity.Id && storedUser.UserName != userDescription.UserIdentity.UserName)
            {
                _connections.TryUpdate(connectionId, userDescription.UserIdentity, storedUser);
            }
        }
    }
}
