/*
 * Guardant decode error reporter plus callbacks for a configuration that already exists and for a
 * missing server.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IUpdateIdOnExistingConfigurationReporter : IGuardantDecodeErrorReporter
{
    void ConfigurationAlreadyExist();
    void ServerNotFound();
}
