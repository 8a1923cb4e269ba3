/*
 * Remembers, per video server, the output pins of each camera and the server's user events, copied
 * from the server each time the watcher raises Connected. A later connection replaces the entry,
 * and nothing here removes one, so lookups keep answering after the server disconnects. Both
 * lookups only read the dictionary and report a missing server or channel to the caller's
 * reporter. Dispose detaches the handler.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Services.Servers;

namespace TelreRex.Enterprise.Services.Cache
{
    /// <summary>
    /// Последние известные выходы камер и пользовательские события видеосерверов (запоминаются при подключении сервера)
    /// </summary>
    public sealed class VideoServersComponentsDescriptionsCache : IVideoServersComponentsDescriptionsCache, IDisposable
    {
        /// <summary>
        /// OutPins holds one list per channel in the server's channel order, so a channel index
        /// selects that channel's pins.
        /// </summary>
        private sealed record Descriptions(IReadOnlyList<IReadOnlyList<CameraOutPinDescription>> OutPins,
            IReadOnlyList<ServerUserEventDescription> UserEvents);

        private readonly ConnectedVideoServersWatcher _connectedServersWatcher;

        private ConcurrentDictionary<VideoServerId, Descriptions> Cache { get; } = new();

        public VideoServersComponentsDescriptionsCache(ConnectedVideoServersWatcher connectedServersWatcher)
        {
            _connectedServersWatcher = connectedServersWatcher;
            // Only servers that connect after construction get captured.
            _connectedServersWatcher.Connected += ConnectedServersWatcher_Connected;
        }

        public void Dispose()
        {
            _connectedServersWatcher.Connected -= ConnectedServersWatcher_Connected;
        }

        public bool TryGetCameraOutPinsDescriptions(VideoServerId serverId, uint channelId, IServerPropertiesReaderReporter<VideoServerId> reporter,
            [NotNullWhen(true)] out IReadOnlyList<CameraOutPinDescription>? pins)
        {
            pins = null;
            // A server with no entry reports ServerNotFound. A channel index past the end, e.g. 4
            // on a server with 4 channels, makes ElementAtOrDefault return null and reports
            // ChannelNotFound.
            if (!Cache.TryGetValue(serverId, out var descriptions))
                reporter.ServerNotFound(serverId);
            else if ((pins = descriptions.OutPins.ElementAtOrDefault((int)channelId)) is null)
                reporter.ChannelNotFound(serverId, channelId);

            return pins is not null;
        }

        public Task<IReadOnlyList<ServerUserEventDescription>?> TryGetUserEventsDescriptionsAsync(VideoServerId serverId,
            IServerPropertiesReaderReporter<VideoServerId> reporter, CancellationToken cancellationToken)
        {
            if (Cache.TryGetValue(serverId, out var descriptions))
                return Task.FromResult<IReadOnlyList<ServerUserEventDescription>?>(descriptions.UserEvents);

            reporter.ServerNotFound(serverId);
            return Task.FromResult<IReadOnlyList<ServerUserEventDescription>?>(null);
        }

        private void ConnectedServersWatcher_Connected(IConnectedVideoServersWatcher serversWatcher, UplinkedServer server)
        {
            // A pin's id is its position in the channel's GPIO out pins, so the third pin gets id
            // 2; the user action converter matches pins by this id. The lists are materialized
            // once here with ToList.
            Cache[server.Inn] = new Descriptions(
                server.Channels.Select(c => (IReadOnlyList<CameraOutPinDescription>)c.Gpio.OutPins
                    .Select((pin, index) => new CameraOutPinDescription((uint)index, pin.Name)).ToList()).ToList(),
                server.UserEvents.Select(e => new ServerUserEventDescription(e.Id, e.Name)).ToList());
        }
    }
}
