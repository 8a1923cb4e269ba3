/*
 * Small server data records: a video server's channel count, an analytics server's channel
 * indexes, and an analytics description that adds a name to the generic one.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public sealed record VideoServerInfo(int ChannelsCount);

public sealed record AnalyticsServerInfo(IReadOnlyList<uint> ChannelsIndexes);

public sealed record AnalyticsServerDescription(AnalyticsServerId Id, ServerAddress Address, string Name)
    : ServerDescription<AnalyticsServerId>(Id, Address);
