// Stand-in for the maker's video-server SDK, namespace TelreRex (not to be had): a video channel of a server.
// Written from its callers only (006 ChannelSettingsReaderWriter.cs: ChannelID, IsEnabled, Enable/Disable,
// EnableAudio/DisableAudio, Gpio.InPinsSyncRoot/InPins/OutPins; VideoTitlesCache.cs: ChannelID, Name). It keeps the
// settings the server reported at login, and the ones applied since (TelreRex.Settings reads and writes them).
// Enable/Disable and the audio switches are one-way messages, sent in order with the other messages and requests.
using System.Text.Json.Nodes;
using TelreRex.Networking.Wire;
using TelreRex.Settings;

namespace TelreRex;

/// <summary>A video channel of a <see cref="TelreRexServer"/>.</summary>
public sealed class TelreRexChannel
{
    private readonly object _syncRoot = new();
    private readonly Dictionary<string, JsonObject> _settings;
    private string _name;
    private volatile bool _isEnabled;

    internal TelreRexChannel(TelreRexServer server, WireChannel channel)
    {
        Server = server;
        ChannelID = channel.Id;
        _name = channel.Name;
        _isEnabled = channel.Enabled;
        _settings = channel.Settings is null
            ? new Dictionary<string, JsonObject>()
            : channel.Settings.ToDictionary(p => p.Key, p => (JsonObject)p.Value.DeepClone());
        Gpio = new GpioInfo(
            (channel.InPins ?? []).Select(p => new IpCameraPinProperties(p.Token, p.Name)).ToList(),
            (channel.OutPins ?? []).Select(p => new IpCameraPinProperties(p.Token, p.Name)).ToList());
    }

    internal TelreRexServer Server { get; }

    /// <summary>The channel's index on its server, from 0.</summary>
    public int ChannelID { get; }

    public string Name
    {
        get { lock (_syncRoot) return _name; }
    }

    public bool IsEnabled => _isEnabled;

    public GpioInfo Gpio { get; }

    /// <summary>Turns the channel on. Throws <see cref="IOException"/> when the server is disconnected.</summary>
    public void Enable() => SendState(enabled: true, audioEnabled: null);

    /// <summary>Turns the channel off. Throws <see cref="IOException"/> when the server is disconnected.</summary>
    public void Disable() => SendState(enabled: false, audioEnabled: null);

    public void EnableAudio() => SendState(enabled: null, audioEnabled: true);

    public void DisableAudio() => SendState(enabled: null, audioEnabled: false);

    private void SendState(bool? enabled, bool? audioEnabled)
    {
        var message = new JsonObject { ["type"] = "channelState", ["channel"] = ChannelID };
        if (enabled is { } e)
            message["enabled"] = e;
        if (audioEnabled is { } a)
            message["audioEnabled"] = a;

        Server.Send(message);

        if (enabled is { } on)
            _isEnabled = on;
        if (audioEnabled is { } audioOn && ChannelID < Server.Audio.Count)
            Server.Audio[ChannelID].SetEnabled(audioOn);
    }

    internal void SetEnabled(bool value) => _isEnabled = value;

    internal void SetName(string name)
    {
        lock (_syncRoot)
            _name = name;
    }

    internal JsonObject? GetSection(string section)
    {
        lock (_syncRoot)
            return _settings.TryGetValue(section, out var value) ? (JsonObject)value.DeepClone() : null;
    }

    internal void SetSection(string section, JsonObject value)
    {
        lock (_syncRoot)
            _settings[section] = (JsonObject)value.DeepClone();
    }

    /// <summary>The channel's IP camera pins.</summary>
    public sealed class GpioInfo
    {
        internal GpioInfo(IReadOnlyList<IpCameraPinProperties> inPins, IReadOnlyList<IpCameraPinProperties> outPins)
        {
            InPins = inPins;
            OutPins = outPins;
        }

        /// <summary>Held while reading the pins lists.</summary>
        public object InPinsSyncRoot { get; } = new();

        public IReadOnlyList<IpCameraPinProperties> InPins { get; }
        public IReadOnlyList<IpCameraPinProperties> OutPins { get; }
    }
}
