/*
 * Keeps the last settings snapshot read for each configured reserved channel. Reads run for all
 * connected servers whenever the channel list is set (in the constructor and by UpdateConfig), on
 * each connection, and right before each disconnect. Because of this, TryGetSettings can still
 * answer for a server that is gone. A read that fails leaves the earlier snapshot in place, and
 * TryGetSettings itself only reads the dictionary.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Services.Servers;

namespace TelreRex.Enterprise.Services.ChannelsReserving;

/// <summary>
/// Последние известные настройки резервируемых каналов: читаются при подключении сервера и перед его отключением,
/// поэтому доступны и когда сервер отключён
/// </summary>
public sealed class ChannelSettingsWatcher : VideoServersWatcherBase, IChannelSettingsWatcher<ChannelSettingsSnapshot>
{
    private readonly IChannelSettingsReader<ChannelSettingsSnapshot> _settingsReader;
    private readonly IReportersFactory _reportersFactory;
    private readonly ConcurrentDictionary<ChannelId<VideoServerId>, ChannelSettingsSnapshot> _settings = new();
    private IReadOnlyList<ChannelId<VideoServerId>> _channelsToReserve = [];

    public ChannelSettingsWatcher(IReadOnlyList<ChannelId<VideoServerId>> channelsToReserve, ConnectedVideoServersWatcher connectedServers,
        IChannelSettingsReader<ChannelSettingsSnapshot> settingsReader, IReportersFactory reportersFactory)
        : base(connectedServers)
    {
        _settingsReader = settingsReader;
        _reportersFactory = reportersFactory;
        // Runs after the base constructor, so ConnectedServers is already set and servers
        // connected at this point are read at once.
        UpdateConfig(channelsToReserve);
    }

    public bool TryGetSettings(ChannelId<VideoServerId> channel, IChannelSettingsReaderWriterReporter reporter,
        [NotNullWhen(true)] out ChannelSettingsSnapshot? settings)
    {
        if (_settings.TryGetValue(channel, out settings))
            return true;

        reporter.ChannelNotFound(channel);
        return false;
    }

    public void UpdateConfig(IReadOnlyList<ChannelId<VideoServerId>> channelsToReserve)
    {
        _channelsToReserve = channelsToReserve;
        // Every connected server is read again, not only those whose channels changed.
        foreach (var server in ConnectedServers.GetSnapshot())
            ReadSettings(server.Id);
    }

    protected override void ConnectedServersOnConnected(IConnectedVideoServersWatcher sender, UplinkedServer server)
    {
        base.ConnectedServersOnConnected(sender, server);
        ReadSettings(server.Inn);
    }

    protected override void ConnectedServersOnBeforeDisconnect(IConnectedServersWatcher<VideoServerId> sender, ServerDescription<VideoServerId> server)
    {
        // Read before the base handler, while the server is still registered as connected.
        ReadSettings(server.Id);
        base.ConnectedServersOnBeforeDisconnect(sender, server);
    }

    private void ReadSettings(VideoServerId serverId)
    {
        using var reporter = _reportersFactory.CreateChannelSettingsReaderWriterReporter(null, LogLevel.Warning);
        // Only this server's reserved channels are read, and all of them share one warning-level
        // reporter.
        foreach (var channel in _channelsToReserve.Where(c => c.ServerId == serverId))
            if (_settingsReader.TryGetSettings(channel, out var settings, reporter))
                _settings[channel] = settings;
    }
}
