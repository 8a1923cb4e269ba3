/*
 * Address cache for analytics servers, filled from the connected analytics servers watcher by the
 * shared base class.
 */
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.Cache
{
    public sealed class AnalyticsServerAddressesCache : ServerAddressesCache<AnalyticsServerId>
    {
        public AnalyticsServerAddressesCache(IConnectedAnalyticsServersWatcher connectedServersWatcher) : base(connectedServersWatcher)
        {
        }
    }
}
