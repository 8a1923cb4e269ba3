/*
 * Combines group and to-do list read reporting and adds a trigger id that is not found.
 */
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface ITriggerOperationReporter : IConfigGroupOperationReporter, IToDoListReadOperationReporter
{
    void TriggerNotFound(TriggerId triggerId);
}
