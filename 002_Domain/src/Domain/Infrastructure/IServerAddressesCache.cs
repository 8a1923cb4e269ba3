using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Last known addresses of servers that have disconnected
/// </summary>
public interface IServerAddressesCache<TId> where TId : IServerId
{
    /// <returns>The address, or null if unknown</returns>
    ServerAddress? TryGetAddress(TId serverId);
}
