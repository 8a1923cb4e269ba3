/*
 * Adds to group-operation reporting a role missing from the given group.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IRoleEntryOperationReporter : IConfigGroupOperationReporter
{
    void RoleNotFoundInGroup(ConfigGroupId groupId, RoleId roleId);
}
