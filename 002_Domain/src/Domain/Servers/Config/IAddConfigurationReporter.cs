/*
 * Guardant decode error reporter plus a callback for a configuration that already exists.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IAddConfigurationReporter : IGuardantDecodeErrorReporter
{
    void ConfigurationAlreadyExist();
}
