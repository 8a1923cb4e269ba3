/*
 * Passes video server lifecycle events on to the channels reserving service. It reports connect
 * with the server's channel count, disconnect, removal from the configuration repository, and
 * removal of archive records. Connect and disconnect come through overrides of the base watcher,
 * and removal comes through a `ServerRemoved` subscription, which `Dispose` removes.
 */
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Services.Servers;

namespace TelreRex.Enterprise.Services.ChannelsReserving
{
    public sealed class VideoServersStateWatcher : VideoServersWatcherBase
    {
        private IChannelsReservingService ChannelsReservingService { get; }
        private IChannelSettingsReader<ChannelSettingsSnapshot> ChannelSettingsReader { get; }
        private IVideoServersConfigurationRepository ServersRepository { get; }

        public VideoServersStateWatcher(
            ConnectedVideoServersWatcher connectedServers,
            IChannelsReservingService channelsReservingService,
            IChannelSettingsReader<ChannelSettingsSnapshot> channelSettingsReader,
            IVideoServersConfigurationRepository serversRepository
        ) :
            base(connectedServers)
        {
            ChannelsReservingService = channelsReservingService;
            ChannelSettingsReader = channelSettingsReader;
            ServersRepository = serversRepository;

            serversRepository.ServerRemoved += ServersRepositoryOnServerRemoved;
        }

        public override void Dispose()
        {
            base.Dispose();
            ServersRepository.ServerRemoved -= ServersRepositoryOnServerRemoved;
        }

        protected override void ConnectedServersOnConnected(IConnectedVideoServersWatcher sender, UplinkedServer server)
        {
            base.ConnectedServersOnConnected(sender, server);

            // The success flag is ignored, so whatever count the out parameter holds is reported
            // even when the read fails.
            ChannelSettingsReader.TryGetChannelsCount(server.Inn, out uint channelsCount);
            ChannelsReservingService.OnServerConnected(server.Inn, channelsCount);
        }

        protected override void ConnectedServersOnBeforeDisconnect(IConnectedServersWatcher<VideoServerId> sender, ServerDescription<VideoServerId> server)
        {
            base.ConnectedServersOnBeforeDisconnect(sender, server);

            // Disconnects raised while the connected servers watcher is being disposed are not
            // passed on to the reserving service.
            if(!ConnectedServers.Disposed)
            {
                ChannelsReservingService.OnServerDisconnected(server.Id);
            }
        }

        private void ServersRepositoryOnServerRemoved(VideoServerId serverId)
        {
            ChannelsReservingService.OnServerRemoved(serverId);
        }

        protected override void ServerOnArchiveRecordRemoved(TelreRexServer sender, TimeRange range)
        {
            if(sender is UplinkedServer server)
            {
                // Only the end of the removed range is passed on, and senders that are not
                // `UplinkedServer` are ignored.
                ChannelsReservingService.OnServerStorageRecordRemoved(server.Inn, range.End);
            }
        }
    }
}
