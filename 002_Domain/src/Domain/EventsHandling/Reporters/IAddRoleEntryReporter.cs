/*
 * Adds to group-operation reporting a duplicate role in a group, named by group id, group name and
 * role.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IAddRoleEntryReporter : IConfigGroupOperationReporter
{
    void RoleEntryAlreadyExistInGroup(ConfigGroupId groupId, string groupName, RoleId roleId);
}
