/*
 * Keeps video server and channel titles current from the uplink servers listener. `Start`
 * subscribes to the listener's title change events before seeding the base cache, and `Stop`
 * unsubscribes. `UpdateTitles` sets a server title and rebuilds that server's channel titles from
 * the listener's current server data.
 */
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;

using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Services.Cache
{
    public class VideoTitlesCache : TitlesCache<VideoServerId, VideoServerIdentity>
    {
        private readonly UplinkServersListener _listener;

        public VideoTitlesCache(UplinkServersListener listener)
        {
            _listener = listener;
        }

        public override void Start(IReadOnlyList<VideoServerIdentity> servers)
        {
            _listener.ServersTitleChanged += UpdateServersTitle;
            _listener.ChannelsTitleChanged += UpdateChannelTitle;

            base.Start(servers);
        }

        public override void Stop()
        {
            _listener.ServersTitleChanged -= UpdateServersTitle;
            _listener.ChannelsTitleChanged -= UpdateChannelTitle;

            base.Stop();
        }

        public void UpdateTitles(VideoServerId serverId, string serverTitle)
        {
            UpdateServersTitle(serverId, serverTitle);

            // When the listener does not know the server, only the server title changes and the
            // cached channel titles stay as they were.
            if(TryGetChannelsNames(serverId, out var channelsNames))
            {
                UpdateChannelsTitles(serverId, channelsNames);
            }
        }

        private bool TryGetChannelsNames(VideoServerId serverId, [NotNullWhen(true)] out IDictionary<uint, string> names)
        {
            if(_listener.TryGetServer(serverId, out var server))
            {
                // Channels with a null or empty name are left out. A repeated `ChannelID` would
                // make `ToDictionary` throw.
                names = server.Channels.Where(channel => !string.IsNullOrEmpty(channel.Name))
                    .ToDictionary(channel => (uint)channel.ChannelID, channel => channel.Name);

                return true;
            }

            names = null;

            return false;
        }
    }
}
