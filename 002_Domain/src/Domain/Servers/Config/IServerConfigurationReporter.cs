/*
 * Extends the repository reporter with a callback for a server that was not found.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IServerConfigurationReporter : IRepositoryReporter
{
    void ServerNotFound();
}
