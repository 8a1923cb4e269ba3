using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Last known titles of servers and their channels
/// </summary>
public interface ITitlesCache<TId> where TId : IServerId
{
    /// <returns>The title, or null if unknown</returns>
    string? GetServerTitle(TId id);

    /// <returns>The title, or null if unknown</returns>
    string? GetChannelTitle(ChannelId<TId> channelId);

    /// <returns>Titles by channel index; empty if the server is unknown</returns>
    IReadOnlyDictionary<uint, string> GetChannelsTitlesCache(TId serverId);
}
