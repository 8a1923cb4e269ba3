/*
 * Request and response records for the analytics servers API. The list entry reuses the generic
 * ServersListEntry<TId> with AnalyticsServerId, so it has the same fields as the video server list
 * entry.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.Core;

namespace TelreRex.Enterprise.SDK.API.AnalyticsServersApi;

/// <summary>
/// A configured analytics server with its connection state.
/// </summary>
public sealed record ServersListEntry(AnalyticsServerId Id, ServerAddress? Address, string? Title, bool IsConnected, string? LastError)
    : ServersListEntry<AnalyticsServerId>(Id, Address, Title, IsConnected, LastError);

/// <summary>
/// Unlike the list entry's nullable Address, both fields here are required.
/// </summary>
public sealed record AddAnalyticsServerRequest(ServerAddress Address, string Password);

public sealed record ChangeAddressRequest(ServerAddress NewAddress);

public sealed record ChannelDescription(uint Index, string Title);
