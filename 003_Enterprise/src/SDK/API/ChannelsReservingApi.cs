using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.SDK.API.ChannelsReservingApi;

/// <summary>
/// A channel to reserve, with its priority and titles.
/// </summary>
public sealed record ReservingChannelDescription(VideoServerId ServerId, string? ServerTitle, uint ChannelIndex, string? ChannelTitle,
    uint Priority);

/// <summary>
/// A channel to reserve and its priority.
/// </summary>
public sealed record ReservingChannelConfig(VideoServerId ServerId, uint ChannelIndex, uint Priority);
