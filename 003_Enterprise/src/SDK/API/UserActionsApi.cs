/*
 * Search filters and result records for the log of user actions on video servers. A request lists
 * filters, each a polymorphic record naming one action kind. Most filter kinds also take a server
 * and channels, a pin, an event or a time range to narrow it. Each filter record has a result
 * record of the same name minus "Filter". A result adds its kind-specific data to the shared
 * fields of the UserAction base. Both families are serialized with a "$type" discriminator equal
 * to the record name.
 */
using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.VideoServersApi;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.SDK.API.UserActionsApi;

/// <summary>
/// Search of user actions: null leaves a condition out; no filters means all kinds of actions.
/// </summary>
public sealed record GetEventsRequest(VideoServerId? ServerId, string? UserName, UserId? UserId, string? UserAddress,
    DateTime? Start, DateTime? End, IReadOnlyList<UserActionFilter>? Filters);

/// <summary>
/// A kind of user actions to include in a search.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(UserFailedToLoginActionFilter), nameof(UserFailedToLoginActionFilter))]
[JsonDerivedType(typeof(UserLoggedInActionFilter), nameof(UserLoggedInActionFilter))]
[JsonDerivedType(typeof(UserLoggedOutActionFilter), nameof(UserLoggedOutActionFilter))]
[JsonDerivedType(typeof(UserWatchedChannelsInRealtimeActionFilter), nameof(UserWatchedChannelsInRealtimeActionFilter))]
[JsonDerivedType(typeof(UserWatchedChannelsInArchiveActionFilter), nameof(UserWatchedChannelsInArchiveActionFilter))]
[JsonDerivedType(typeof(UserExportedChannelsActionFilter), nameof(UserExportedChannelsActionFilter))]
[JsonDerivedType(typeof(UserControlledCameraActionFilter), nameof(UserControlledCameraActionFilter))]
[JsonDerivedType(typeof(UserSwitchedOutPinActionFilter), nameof(UserSwitchedOutPinActionFilter))]
[JsonDerivedType(typeof(UserRanEventActionFilter), nameof(UserRanEventActionFilter))]
[JsonDerivedType(typeof(UserGotServersLogActionFilter), nameof(UserGotServersLogActionFilter))]
[JsonDerivedType(typeof(UserTookSnapshootActionFilter), nameof(UserTookSnapshootActionFilter))]
public abstract record UserActionFilter;

/// <summary>
/// These three filters have no fields, so any two instances of the same one compare equal as
/// records.
/// </summary>
public sealed record UserFailedToLoginActionFilter : UserActionFilter;

public sealed record UserLoggedInActionFilter : UserActionFilter;

public sealed record UserLoggedOutActionFilter : UserActionFilter;

/// <summary>
/// Channels are raw channel indexes on the given server. The matching result replaces them with
/// WatchedChannelDescription entries that carry titles and an audio flag.
/// </summary>
public sealed record UserWatchedChannelsInRealtimeActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels) : UserActionFilter;

public sealed record UserWatchedChannelsInArchiveActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels, TimeRange Range)
    : UserActionFilter;

public sealed record UserExportedChannelsActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels, TimeRange Range)
    : UserActionFilter;

/// <summary>
/// The filter takes a list of channels, while its result, UserControlledCameraAction, names a
/// single channel.
/// </summary>
public sealed record UserControlledCameraActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels) : UserActionFilter;

/// <summary>
/// This filter names one channel and one pin, not lists. State is nullable here but a plain bool in
/// UserSwitchedOutPinAction.
/// </summary>
public sealed record UserSwitchedOutPinActionFilter(VideoServerId ServerId, uint Channel, uint Pin, bool? State) : UserActionFilter;

/// <summary>
/// EventId is an int, matching UserEventDescription in the video servers API and the result's
/// EventId.
/// </summary>
public sealed record UserRanEventActionFilter(VideoServerId ServerId, int EventId) : UserActionFilter;

public sealed record UserGotServersLogActionFilter(VideoServerId ServerId, TimeRange Range) : UserActionFilter;

/// <summary>
/// The filter takes a TimeRange, while the result holds one DateTime for the snapshot.
/// </summary>
public sealed record UserTookSnapshootActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels, TimeRange SnapshootTime)
    : UserActionFilter;

/// <summary>
/// A user action found, with the titles of its server, channels, pins and events where known.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(UserFailedToLoginAction), nameof(UserFailedToLoginAction))]
[JsonDerivedType(typeof(UserLoggedInAction), nameof(UserLoggedInAction))]
[JsonDerivedType(typeof(UserLoggedOutAction), nameof(UserLoggedOutAction))]
[JsonDerivedType(typeof(UserWatchedChannelsInRealtimeAction), nameof(UserWatchedChannelsInRealtimeAction))]
[JsonDerivedType(typeof(UserWatchedChannelsInArchiveAction), nameof(UserWatchedChannelsInArchiveAction))]
[JsonDerivedType(typeof(UserExportedChannelsAction), nameof(UserExportedChannelsAction))]
[JsonDerivedType(typeof(UserControlledCameraAction), nameof(UserControlledCameraAction))]
[JsonDerivedType(typeof(UserSwitchedOutPinAction), nameof(UserSwitchedOutPinAction))]
[JsonDerivedType(typeof(UserRanEventAction), nameof(UserRanEventAction))]
[JsonDerivedType(typeof(UserGotServersLogAction), nameof(UserGotServersLogAction))]
[JsonDerivedType(typeof(UserTookSnapshootAction), nameof(UserTookSnapshootAction))]
public abstract record UserAction
{
    /// <summary>
    /// The shared fields are init-only properties, not positional parameters. Derived records set
    /// them through object initializers, and each derived constructor takes only the kind-specific
    /// data.
    /// </summary>
    public DateTime Timestamp { get; init; }
    /// <summary>
    /// null! only suppresses the nullable warning. The property holds null until an initializer
    /// assigns it, whatever its non-nullable type says.
    /// </summary>
    public VideoServerDescription Server { get; init; } = null!;
    /// <summary>
    /// Only UserId may be null. UserName and UserAddress default to empty strings instead.
    /// </summary>
    public UserId? UserId { get; init; }
    public string UserName { get; init; } = "";
    public string UserAddress { get; init; } = "";
}

/// <summary>
/// Per-channel detail for watch and export results. HasAudio appears only here, not on
/// ChannelDescription.
/// </summary>
public sealed record WatchedChannelDescription(uint Index, string? Title, bool HasAudio);

public sealed record UserFailedToLoginAction : UserAction;

public sealed record UserLoggedInAction : UserAction;

public sealed record UserLoggedOutAction : UserAction;

public sealed record UserWatchedChannelsInRealtimeAction(IReadOnlyList<WatchedChannelDescription> Channels) : UserAction;

public sealed record UserWatchedChannelsInArchiveAction(TimeRange Range, IReadOnlyList<WatchedChannelDescription> Channels) : UserAction;

public sealed record UserExportedChannelsAction(TimeRange Range, IReadOnlyList<WatchedChannelDescription> Channels) : UserAction;

/// <summary>
/// ChannelDescription comes from the imported video servers API, whose Title is nullable, unlike
/// the analytics servers API record of the same name.
/// </summary>
public sealed record UserControlledCameraAction(ChannelDescription Channel) : UserAction;

/// <summary>
/// PinName may be missing, but State is always a definite value in a result.
/// </summary>
public sealed record UserSwitchedOutPinAction(ChannelDescription Channel, uint Pin, string? PinName, bool State) : UserAction;

public sealed record UserRanEventAction(int EventId, string? EventName) : UserAction;

public sealed record UserGotServersLogAction(TimeRange Range) : UserAction;

/// <summary>
/// Description is non-nullable, unlike the optional titles elsewhere in these records.
/// </summary>
public sealed record UserTookSnapshootAction(ChannelDescription Channel, DateTime SnapshootTime, string Description) : UserAction;
