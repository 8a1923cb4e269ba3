using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Users of the hub's connections, by connection id
/// </summary>
public interface IHubConnectionsManager
{
    void AddUserConnection(string connectionId, UserIdentity user);

    bool RemoveUserConnection(string connectionId, [NotNullWhen(true)] out UserIdentity? user);

    bool TryGetUser(string connectionId, [NotNullWhen(true)] out UserIdentity? user);
}
