/*
 * Reads and writes the full settings of one channel on an uplinked video server as a
 * ChannelSettingsSnapshot. Servers come from the injected lookup delegate, and the channel is the
 * server's Channels entry at the channel index. Lookup failures go to the reporter and give false.
 * TryGetSettings builds DTOs from settings wrapper objects bound to the channel.
 * TrySetSettingsAsync loads those wrappers from the snapshot, disables the channel and its audio,
 * and applies all setting groups concurrently. It then re-enables audio, and after a short pause
 * the channel, as the snapshot says.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Settings;
using TelreRex.Settings.Onvif;

namespace TelreRex.Enterprise.Services.ChannelsReserving;

public class ChannelSettingsReaderWriter : IChannelSettingsReaderWriter<ChannelSettingsSnapshot>
{
    public delegate bool TryGetServerHandler(VideoServerId serverId, [NotNullWhen(true)] out UplinkedServer? server);

    /// <summary>
    /// This is the wait between applying settings and enabling the channel again in
    /// TrySetSettingsAsync.
    /// </summary>
    private static readonly TimeSpan ServerDependedPause = TimeSpan.FromSeconds(1);

    private readonly TryGetServerHandler _tryGetServer;

    public ChannelSettingsReaderWriter(TryGetServerHandler tryGetServer)
    {
        _tryGetServer = tryGetServer;
    }

    public bool TryGetSettings(ChannelId<VideoServerId> channel, [NotNullWhen(true)] out ChannelSettingsSnapshot? settings, IChannelSettingsReaderWriterReporter reporter)
    {
        if (!TryGetChannel(channel, reporter, out var videoServer, out var videoChannel))
        {
            settings = default;
            return false;
        }

        // Audio entries are matched to channels by position, and a missing entry is recorded as
        // audio disabled.
        var audio = videoServer.Audio.ElementAtOrDefault((int)channel.Index);
        
        var channelCommonSettings = new ChannelCommonSettings(videoChannel).GetDTO();
        var primarySettings = new IpCameraPrimarySettingsOnServer(videoChannel).GetDTO();
        var onvifSettings = new OnvifConnectionSettings(videoChannel).GetDTO();
        List<IpCameraPinSettings.DTO> inPins;
        // The pin list is enumerated while holding the GPIO sync root, and each pin's position in
        // the list is passed as its index.
        lock (videoChannel.Gpio.InPinsSyncRoot)
        {
            inPins = videoChannel.Gpio.InPins.Select((pinProps, index) => new IpCameraPinSettings(videoChannel.ChannelID, index, pinProps, true).GetDTO()).ToList();
        }
        List<IpCameraPinSettings.DTO> outPins;
        lock (videoChannel.Gpio.InPinsSyncRoot)
        {
            outPins = videoChannel.Gpio.OutPins.Select((pinProps, index) => new IpCameraPinSettings(videoChannel.ChannelID, index, pinProps, false).GetDTO()).ToList();
        }
        var gpioSettings = new OnvifGpioSettingsOnServer(videoChannel).GetDTO();
        var ptzSettings = new OnvifPtzSettingsOnServer(videoChannel).GetDTO();
        var toursTokensSettings = new PresetToursTokensOnServer(videoChannel).GetDTO();
        var workingModeSettings = new ChannelWorkingModeSettings(videoChannel).GetDTO();

        settings = new ChannelSettingsSnapshot(
            channelCommonSettings,
            primarySettings,
            onvifSettings,
            inPins,
            outPins,
            gpioSettings,
            ptzSettings,
            toursTokensSettings,
            workingModeSettings,
            audio?.IsEnabled ?? false,
            videoChannel.IsEnabled
        );

        return true;
    }

    public async Task<bool> TrySetSettingsAsync(ChannelId<VideoServerId> channel, ChannelSettingsSnapshot settings, IChannelSettingsReaderWriterReporter reporter, CancellationToken cancellationToken)
    {
        if (!TryGetChannel(channel, reporter, out var videoServer, out var videoChannel))
        {
            return false;
        }

        // Progress messages from ApplySettingsAsync are discarded.
        static void reportAction(string _) { }

        var channelCommonSettings = new ChannelCommonSettings(videoChannel);
        channelCommonSettings.CopyFrom(settings.Common);
        var primarySettings = new IpCameraPrimarySettingsOnServer(videoChannel);
        primarySettings.CopyFrom(settings.Primary);
        var onvifSettings = new OnvifConnectionSettings(videoChannel);
        onvifSettings.CopyFrom(settings.Onvif);
        var gpioSettings = new OnvifGpioSettingsOnServer(videoChannel);
        gpioSettings.CopyFrom(settings.Gpio);
        var ptzSettings = new OnvifPtzSettingsOnServer(videoChannel);
        ptzSettings.CopyFrom(settings.Ptz);
        var toursTokensSettings = new PresetToursTokensOnServer(videoChannel);
        toursTokensSettings.CopyFrom(settings.ToursTokens);
        var workingModeSettings = new ChannelWorkingModeSettings(videoChannel);
        workingModeSettings.CopyFrom(settings.WorkingMode);

        // The channel and its audio stay disabled while settings are applied, and they stay
        // disabled afterwards if the snapshot has them off.
        videoChannel.Disable();
        videoChannel.DisableAudio();

        // A fault or cancellation in any group is thrown, not returned as false, and leaves the
        // channel disabled.
        await Task.WhenAll(
            videoServer.ApplySettingsAsync(channelCommonSettings, reportAction, cancellationToken),
            videoServer.ApplySettingsAsync(primarySettings, reportAction, cancellationToken),
            videoServer.ApplySettingsAsync(onvifSettings, reportAction, cancellationToken),
            videoServer.ApplySettingsAsync(gpioSettings, reportAction, cancellationToken),
            videoServer.ApplySettingsAsync(ptzSettings, reportAction, cancellationToken),
            videoServer.ApplySettingsAsync(toursTokensSettings, reportAction, cancellationToken),
            videoServer.ApplySettingsAsync(workingModeSettings, reportAction, cancellationToken)
            );

        if (settings.IsAudioEnabled)
        {
            videoChannel.EnableAudio();
        }

        if (settings.IsEnabled)
        {
            // If cancellation arrives during the pause, an exception is thrown and the channel is
            // never re-enabled.
            await Task.Delay(ServerDependedPause, cancellationToken);
            videoChannel.Enable();
        }

        return true;
    }

    public bool TryDisableChannel(ChannelId<VideoServerId> channel, IChannelSettingsReaderWriterReporter reporter)
    {
        if (!TryGetChannel(channel, reporter, out _, out var videoChannel))
        {
            return false;
        }

        // Any exception from Disable is turned into a false result, without notifying the
        // reporter.
        try
        {
            videoChannel.Disable();
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Matches BackupChannelsMap.TryGetChannelsCountHandler. It returns false only for an unknown
    /// server, and a server with no channels gives a count of 0.
    /// </summary>
    public bool TryGetChannelsCount(VideoServerId serverId, out uint channelsCount)
    {
        if (!_tryGetServer.Invoke(serverId, out var server))
        {
            channelsCount = 0;
            return false;
        }

        channelsCount = (uint)(server.Channels.Count > 0? server.Channels.Count: 0);
        return true;
    }

    /// <summary>
    /// Both outputs are non-null when this returns true. ElementAtOrDefault gives null past the
    /// end, so index 8 on an 8-channel server is reported as ChannelNotFound.
    /// </summary>
    private bool TryGetChannel(ChannelId<VideoServerId> channel, IChannelSettingsReaderWriterReporter reporter, [NotNullWhen(true)] out UplinkedServer? server, [NotNullWhen(true)] out TelreRexChannel? videoChannel)
    {
        if (!_tryGetServer.Invoke(channel.ServerId, out server))
        {
            reporter.ServerNotFound(channel.ServerId);
            videoChannel = default;
            return false;
        }

        videoChannel = server.Channels.ElementAtOrDefault((int)channel.Index);
        if (videoChannel is null)
        {
            reporter.ChannelNotFound(channel);
            return false;
        }

        return true;
    }
}
