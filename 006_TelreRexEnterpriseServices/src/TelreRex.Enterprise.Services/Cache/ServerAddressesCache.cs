/*
 * Remembers each server's address at the moment it is about to disconnect, so the address stays
 * available after the connection is gone. Entries are added or overwritten from the watcher's
 * `BeforeDisconnect` event and are never removed here. `Dispose` unsubscribes from that event.
 */
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using System.Collections.Concurrent;

namespace TelreRex.Enterprise.Services.Cache
{
    public class ServerAddressesCache<TServerId> : IServerAddressesCache<TServerId>, IDisposable where TServerId : IServerId
    {
        private readonly IConnectedServersWatcher<TServerId> _connectedServersWatcher;

        private ConcurrentDictionary<TServerId, ServerAddress> Cache { get; } = new ConcurrentDictionary<TServerId, ServerAddress>();

        protected ServerAddressesCache(IConnectedServersWatcher<TServerId> connectedServersWatcher)
        {
            _connectedServersWatcher = connectedServersWatcher; 
            _connectedServersWatcher.BeforeDisconnect += ConnectedServersWatcher_BeforeDisconnect;
        }

        public void Dispose()
        {
            _connectedServersWatcher.BeforeDisconnect -= ConnectedServersWatcher_BeforeDisconnect;
        }

        /// <summary>
        /// Returns null for a server that has not disconnected since this cache subscribed.
        /// </summary>
        public ServerAddress TryGetAddress(TServerId serverId)
        {
            return Cache.TryGetValue(serverId, out var address) ? address : null;
        }

        private void ConnectedServersWatcher_BeforeDisconnect(IConnectedServersWatcher<TServerId> serversWatcher, ServerDescription<TServerId> description)
        {
            // A later disconnect of the same server overwrites the stored address with the newer
            // one.
            Cache.AddOrUpdate(description.Id, description.Address, (k, v) => description.Address);
        }
    }
}
