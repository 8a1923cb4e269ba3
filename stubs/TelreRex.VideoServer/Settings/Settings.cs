// Stand-in for the maker's video-server SDK, namespace TelreRex.Settings (not to be had). Written from its callers
// only (006 ChannelSettingsReaderWriter.cs): each settings block is made from a channel (new X(channel)), read as a
// DTO (GetDTO), overwritten from a DTO (CopyFrom) and sent with TelreRexServer.ApplySettingsAsync. The DTOs' fields
// are our own (the maker's are not known): a few plausible ones per block, enough to tell one channel's settings from
// another's. A block the server never reported reads as the DTO's defaults.
using System.Text.Json;
using System.Text.Json.Nodes;
using TelreRex.Networking.Wire;

namespace TelreRex.Settings;

/// <summary>A block of a channel's settings, as <see cref="TelreRexServer.ApplySettingsAsync"/> takes it.</summary>
public abstract class SettingsOnServer
{
    private protected SettingsOnServer(TelreRexChannel channel, string section)
    {
        Channel = channel;
        Section = section;
    }

    internal TelreRexChannel Channel { get; }

    /// <summary>The block's name on the wire.</summary>
    internal string Section { get; }

    internal abstract JsonObject ToJson();
}

/// <summary>A block of a channel's settings with its DTO.</summary>
public abstract class SettingsOnServer<TDto> : SettingsOnServer where TDto : class, new()
{
    private TDto _value;

    private protected SettingsOnServer(TelreRexChannel channel, string section) : base(channel, section)
    {
        var stored = channel.GetSection(section);
        _value = stored is null ? new TDto() : WireFormat.Read<TDto>(stored, section);
    }

    /// <summary>The block's values (the channel's, or the ones copied in).</summary>
    public TDto GetDTO() => _value;

    /// <summary>Takes the values to apply.</summary>
    public void CopyFrom(TDto dto) => _value = dto ?? throw new ArgumentNullException(nameof(dto));

    internal override JsonObject ToJson()
        => JsonSerializer.SerializeToNode(_value, WireFormat.Json) as JsonObject ?? new JsonObject();
}

/// <summary>The channel's common settings.</summary>
public sealed class ChannelCommonSettings(TelreRexChannel channel)
    : SettingsOnServer<ChannelCommonSettings.DTO>(channel, "common")
{
    public sealed record DTO
    {
        public string Name { get; init; } = "";
        public string Description { get; init; } = "";
        public int ArchiveDepthDays { get; init; } = 30;
    }
}

/// <summary>How the channel records.</summary>
public sealed class ChannelWorkingModeSettings(TelreRexChannel channel)
    : SettingsOnServer<ChannelWorkingModeSettings.DTO>(channel, "workingMode")
{
    public sealed record DTO
    {
        /// <summary>Continuous, Motion, Schedule or Off.</summary>
        public string Mode { get; init; } = "Continuous";
    }
}

/// <summary>The channel's IP camera connection, as the server holds it.</summary>
public sealed class IpCameraPrimarySettingsOnServer(TelreRexChannel channel)
    : SettingsOnServer<IpCameraPrimarySettingsOnServer.DTO>(channel, "primary")
{
    public sealed record DTO
    {
        public string CameraAddress { get; init; } = "";
        public string Login { get; init; } = "";
        public string Password { get; init; } = "";
        public int StreamIndex { get; init; }
    }
}

/// <summary>A pin of a channel's IP camera (<see cref="TelreRexChannel.GpioInfo"/>).</summary>
public sealed record IpCameraPinProperties(string Token, string Name);

/// <summary>A pin of a channel's IP camera, read as a DTO.</summary>
public sealed class IpCameraPinSettings
{
    private readonly DTO _value;

    public IpCameraPinSettings(int channelId, int index, IpCameraPinProperties pin, bool isInput)
        => _value = new DTO(channelId, index, isInput, pin.Token, pin.Name);

    public DTO GetDTO() => _value;

    public sealed record DTO(int ChannelId, int Index, bool IsInput, string Token, string Name);
}
