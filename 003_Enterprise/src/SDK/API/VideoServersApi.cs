using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.Core;

namespace TelreRex.Enterprise.SDK.API.VideoServersApi;

/// <summary>
/// A video server waiting for approval.
/// </summary>
public sealed record RequestsListEntry(DateTime Timestamp, VideoServerId Id, string RemoteHost, string Title);

/// <summary>
/// A configured video server with its connection state.
/// </summary>
public sealed record ServersListEntry(VideoServerId Id, ServerAddress? Address, string? Title, bool IsConnected, string? LastError)
    : ServersListEntry<VideoServerId>(Id, Address, Title, IsConnected, LastError);

/// <summary>
/// A configured video server with its connection state and the number of its channels the licence approves.
/// </summary>
public sealed record LicensedServersListEntry(VideoServerId Id, ServerAddress? Address, string? Title, bool IsConnected,
    string? LastError, uint? LicenseApprovedChannels)
    : ServersListEntry<VideoServerId>(Id, Address, Title, IsConnected, LastError);

public sealed record ChannelDescription(uint Index, string? Title);

public sealed record ChannelPinDescription(uint PinId, string Name);

public sealed record UserEventDescription(int EventId, string Name);

/// <summary>
/// A video server with the channels that match a filter.
/// </summary>
public sealed record FilteredVideoServersTreeItem(VideoServerId Id, string? Address, string? Title, string? LastError,
    IReadOnlyList<ChannelDescription> Channels);
