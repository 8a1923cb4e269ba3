/*
 * Reporter for an operation on one server; it adds ServerNotFound without an id, since the
 * operation already knows its server.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public interface IServerOperationReporter<TId> : IRepositoryReporter where TId : IServerId
{
    void ServerNotFound();
}
