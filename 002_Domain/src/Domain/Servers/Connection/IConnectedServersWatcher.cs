/*
 * Shared contract for watching connected servers. It provides a snapshot of server descriptions,
 * the last error per id and a Disposed flag. It also raises events for list changes and for a
 * server about to be disconnected.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IConnectedServersWatcher<TServerId> where TServerId : IServerId
{
    event Action<IConnectedServersWatcher<TServerId>, ServersListChangedArgs<ServerIdentity<TServerId>>> ServersListChanged;
    event Action<IConnectedServersWatcher<TServerId>, ServerDescription<TServerId>> BeforeDisconnect;

    IReadOnlyList<ServerDescription<TServerId>> GetSnapshot();
    bool TryGetLastError(TServerId id, [NotNullWhen(true)] out string error);

    bool Disposed { get; }
}
