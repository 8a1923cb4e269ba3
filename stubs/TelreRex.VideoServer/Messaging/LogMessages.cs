// Stand-in for the maker's video-server SDK, namespace TelreRex.Messaging (not to be had). Written from its callers
// only (006 UserActionsWatcher.cs ProcessAsync/Convert, ConnectedUsersWatcher.cs GetConnectedUsers/OnLogMessage):
// the log message kinds they read, with the members they read, and the connected-client record. The messages come
// from the video server as JSON (a "kind" discriminator; see Networking/Wire.cs) and are raised by
// TelreRexServer.LogMessage / TelreRexServer.UserAction.
using System.Net;
using System.Text.Json.Serialization;
using TelreRex.Archive;
using TelreRex.Networking.Wire;

namespace TelreRex.Messaging;

/// <summary>A message from a video server's log: when, who (name, address), and on which channel.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind", UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FallBackToBaseType)]
[JsonDerivedType(typeof(LogMessage), "text")]
[JsonDerivedType(typeof(AccessDeniedLogMessage), "accessDenied")]
[JsonDerivedType(typeof(EventRaiseLogMessage), "eventRaise")]
[JsonDerivedType(typeof(IPCameraOutPinSwitchingLogMessage), "outPinSwitching")]
[JsonDerivedType(typeof(PtzControlLogMessage), "ptzControl")]
[JsonDerivedType(typeof(SnapshotTakenMessage), "snapshotTaken")]
[JsonDerivedType(typeof(UserActionPlayerReportMessage), "playerReport")]
[JsonDerivedType(typeof(UserActionRtFilterMessage), "realtimeFilter")]
[JsonDerivedType(typeof(UserLoginLogMessage), "userLogin")]
[JsonDerivedType(typeof(UserLogoutLogMessage), "userLogout")]
public class LogMessage
{
    public DateTime Timestamp { get; init; }

    /// <summary>The user's name as the server writes it (may be quoted).</summary>
    public string SenderName { get; init; } = "";

    /// <summary>The user's machine; <see cref="IPAddress.Any"/> for the server itself.</summary>
    [JsonConverter(typeof(IpAddressJsonConverter))]
    public IPAddress SenderAddress { get; init; } = IPAddress.Any;

    public int ChannelID { get; init; }

    /// <summary>The line's text, for plain log messages.</summary>
    public string Text { get; init; } = "";
}

/// <summary>A sign-in refused by the server.</summary>
public sealed class AccessDeniedLogMessage : LogMessage
{
    public string UserName { get; init; } = "";
    public string Host { get; init; } = "";
}

/// <summary>A user raised a user event.</summary>
public sealed class EventRaiseLogMessage : LogMessage
{
    public int EventId { get; init; }
}

/// <summary>A user switched an IP camera's output pin.</summary>
public sealed class IPCameraOutPinSwitchingLogMessage : LogMessage
{
    public int PinIndex { get; init; }
    public bool State { get; init; }
}

/// <summary>A user turned a PTZ camera.</summary>
public sealed class PtzControlLogMessage : LogMessage
{
}

/// <summary>A user took a snapshot.</summary>
public sealed class SnapshotTakenMessage : LogMessage
{
    public int Channel { get; init; }

    /// <summary>The back end's id of the user, for a user the back end approved.</summary>
    public UserGuid? UserId { get; init; }

    public string MachineName { get; init; } = "";
    public DateTime SnapshootTime { get; init; }
    public string Description { get; init; } = "";
}

/// <summary>The id the back end gave a user it approved (a Guid), as a video server reports it.</summary>
public readonly record struct UserGuid(Guid Value);

/// <summary>A user's archive player session: what was watched or exported, over which range.</summary>
public sealed class UserActionPlayerReportMessage : LogMessage
{
    /// <summary>Not <see cref="PlayerMiscMask.None"/>: the user read the server's log rather than video.</summary>
    public PlayerMiscMask MiscMask { get; init; }

    public bool IsExport { get; init; }
    public ArchiveRange WatchingRange { get; init; }

    /// <summary>One entry per channel, by channel index.</summary>
    public IReadOnlyList<PlayerFilter> Cameras { get; init; } = [];
}

/// <summary>A user's realtime view: one entry per channel, by channel index.</summary>
public sealed class UserActionRtFilterMessage : LogMessage
{
    public IReadOnlyList<RealtimeFilterChannelMode> Channels { get; init; } = [];
}

public sealed class UserLoginLogMessage : LogMessage
{
}

public sealed class UserLogoutLogMessage : LogMessage
{
}

/// <summary>How a channel is shown in a realtime view.</summary>
[Flags]
public enum RealtimeFilterChannelMode
{
    None = 0,
    Watching = 1,
    QuadWatching = 2,
    SoundWatching = 4
}

/// <summary>A client connected to a video server.</summary>
public sealed class ConnectedClientInfo
{
    /// <summary>Approved by the back end (an Enterprise user), not one of the server's own users.</summary>
    public bool IsExternal { get; init; }

    /// <summary>For a local user its id on the server; for an external one its internal id on the server.</summary>
    public int UserID { get; init; }

    /// <summary>IPv4 address as an int, the address bytes read little-endian (<c>new IPAddress((uint)HostIP)</c>).</summary>
    public int HostIP { get; init; }
}
