/*
 * Reporter for operations on many servers; ServerNotFound takes the id so the missing server can
 * be named.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IServersOperationReporter<TId> : IRepositoryReporter where TId : IServerId
{
    void ServerNotFound(TId serverId);
}
