using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;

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

public sealed record UserFailedToLoginActionFilter : UserActionFilter;

public sealed record UserLoggedInActionFilter : UserActionFilter;

public sealed record UserLoggedOutActionFilter : UserActionFilter;

public sealed record UserWatchedChannelsInRealtimeActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels) : UserActionFilter;

public sealed record UserWatchedChannelsInArchiveActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels, TimeRange Range)
    : UserActionFilter;

public sealed record UserExportedChannelsActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels, TimeRange Range)
    : UserActionFilter;

public sealed record UserControlledCameraActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels) : UserActionFilter;

public sealed record UserSwitchedOutPinActionFilter(VideoServerId ServerId, uint Channel, uint Pin, bool? State) : UserActionFilter;

public sealed record UserRanEventActionFilter(VideoServerId ServerId, int EventId) : UserActionFilter;

public sealed record UserGotServersLogActionFilter(VideoServerId ServerId, TimeRange Range) : UserActionFilter;

public sealed record UserTookSnapshootActionFilter(VideoServerId ServerId, IReadOnlyList<uint> Channels, TimeRange SnapshootTime)
    : UserActionFilter;

/// <summary>
/// A user action found (its kinds come with the converter from the domain actions).
/// </summary>
public abstract record UserAction;
