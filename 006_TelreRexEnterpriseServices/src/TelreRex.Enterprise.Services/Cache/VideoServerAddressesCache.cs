/*
 * Address cache for video servers, filled from the connected video servers watcher by the shared
 * base class.
 */
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.Cache
{
    public sealed class VideoServerAddressesCache : ServerAddressesCache<VideoServerId>
    {
        public VideoServerAddressesCache(IConnectedVideoServersWatcher connectedServersWatcher) : base(connectedServersWatcher)
        {
        }
    }
}
