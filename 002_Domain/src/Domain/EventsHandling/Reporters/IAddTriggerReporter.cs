/*
 * Combines group and to-do list read reporting and adds an invalid trigger name.
 */
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IAddTriggerReporter : IConfigGroupOperationReporter, IToDoListReadOperationReporter
{
    void InvalidTriggerName(string requestName);
}
