/*
 * Generic store of per-server configurations keyed by a server id, with change events and
 * Try-style operations. Every operation takes a reporter for its error callbacks and a
 * cancellation token. The Task<bool> results tell the caller whether the operation succeeded. The
 * three events let other parts follow additions, updates and removals.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IServersConfigurationRepository<TId, TCfg, TServerIdentity> where TId : IServerId where TCfg : IServerConfiguration<TId>
    where TServerIdentity : ServerIdentity<TId>
{
    event Action<TId, TCfg> ServerAdded;
    /// <summary>
    /// Passes the id and two configuration values, so subscribers receive both at once.
    /// </summary>
    event Action<TId, TCfg, TCfg> ServerUpdated;
    event Action<TId> ServerRemoved;

    RepositoryCapabilities Capabilities { get; }

    Task<IReadOnlyList<TServerIdentity>> GetAllAsync(IRepositoryReporter reporter, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other Try methods, it returns the configuration itself rather than a bool, and
    /// its reporter has a ServerNotFound callback.
    /// </summary>
    Task<TCfg> TryGetServerConfigurationAsync(TId serverId, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken);

    Task<bool> TryAddServerConfigurationAsync(TCfg cfg, IAddConfigurationReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// Changes the id of an existing configuration, and takes its own reporter type instead of the
    /// server configuration reporter used by the other updates.
    /// </summary>
    Task<bool> TryUpdateIdAsync(TId oldServerId, TId newServerId, IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken);
    Task<bool> TryUpdatePasswordAsync(TId serverId, string password, IServerConfigurationReporter reporter, CancellationToken cancellationToken);
    Task<bool> TryUpdateLastKnownTitleAsync(TId serverId, string title, IServerConfigurationReporter reporter, CancellationToken cancellationToken);
    Task<bool> TryRemoveServerConfigurationAsync(TId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken);
}
