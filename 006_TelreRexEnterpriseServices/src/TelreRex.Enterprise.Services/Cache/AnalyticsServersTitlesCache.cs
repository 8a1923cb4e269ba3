/*
 * Publicly exposes the base title cache's protected update methods for analytics servers, so
 * callers push server and channel titles in directly.
 */
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.Cache
{
    public class AnalyticsServersTitlesCache : TitlesCache<AnalyticsServerId, AnalyticsServerIdentity>
    {
        public void UpdateTitles(AnalyticsServerId serverId, string serverTitle)
        {
            UpdateServersTitle(serverId, serverTitle);
        }

        public void UpdateChannelsTitles(AnalyticsServerId serverId, IDictionary<uint, string> titles)
        {
            // Replaces the server's whole channel title map, and channels missing from `titles`
            // are dropped.
            base.UpdateChannelsTitles(serverId, titles);
        }
    }
}
