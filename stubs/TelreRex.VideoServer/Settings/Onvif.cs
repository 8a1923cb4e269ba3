// Stand-in for the maker's video-server SDK, namespace TelreRex.Settings.Onvif (not to be had). Written from its
// callers only (006 ChannelSettingsReaderWriter.cs): the ONVIF blocks of a channel's settings, used as the blocks in
// Settings.cs are (new X(channel), GetDTO, CopyFrom, TelreRexServer.ApplySettingsAsync). The DTOs' fields are ours.
namespace TelreRex.Settings.Onvif;

/// <summary>How the server reaches the channel's camera over ONVIF.</summary>
public sealed class OnvifConnectionSettings(TelreRexChannel channel)
    : SettingsOnServer<OnvifConnectionSettings.DTO>(channel, "onvif")
{
    public sealed record DTO
    {
        public bool UseOnvif { get; init; }
        public string ServiceAddress { get; init; } = "";
        public string ProfileToken { get; init; } = "";
    }
}

/// <summary>The camera's ONVIF inputs and relay outputs, as the server uses them.</summary>
public sealed class OnvifGpioSettingsOnServer(TelreRexChannel channel)
    : SettingsOnServer<OnvifGpioSettingsOnServer.DTO>(channel, "gpio")
{
    public sealed record DTO
    {
        public bool InputsEnabled { get; init; }
        public bool OutputsEnabled { get; init; }
    }
}

/// <summary>The camera's ONVIF PTZ, as the server uses it.</summary>
public sealed class OnvifPtzSettingsOnServer(TelreRexChannel channel)
    : SettingsOnServer<OnvifPtzSettingsOnServer.DTO>(channel, "ptz")
{
    public sealed record DTO
    {
        public bool Enabled { get; init; }
        public string NodeToken { get; init; } = "";
    }
}

/// <summary>The camera's ONVIF preset tours, by token.</summary>
public sealed class PresetToursTokensOnServer(TelreRexChannel channel)
    : SettingsOnServer<PresetToursTokensOnServer.DTO>(channel, "tours")
{
    public sealed record DTO
    {
        public IReadOnlyList<string> Tokens { get; init; } = [];
    }
}
