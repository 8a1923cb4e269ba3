/*
 * Constructors of the two nested reporter wrappers, which follow one pattern. The server id and
 * reporter go to the base class, and the same reporter is also kept in a field typed as the
 * wrapper's own, narrower reporter interface.
 */
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Users;

// The other half of ServersPermissionsService.cs's partial reporter wrappers: their constructors
public sealed partial class ServersPermissionsService
{
    private partial class ServerPermissionsOperationReporterWrapper<TServerId>
    {
        public ServerPermissionsOperationReporterWrapper(TServerId serverId, IServersPermissionsOperationReporter<TServerId> reporter)
            : base(serverId, reporter)
            => _permissionsReporter = reporter;
    }

    private sealed partial class ServerPermissionsCompositionReporterWrapper<TServerId>
    {
        public ServerPermissionsCompositionReporterWrapper(TServerId serverId, IServersPermissionsCompositionReporter<TServerId> reporter)
            : base(serverId, reporter)
            => _compositionReporter = reporter;
    }
}
