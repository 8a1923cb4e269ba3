using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface ITriggerOperationReporter : IConfigGroupOperationReporter
{
    void TriggerNotFound(TriggerId triggerId);
    void ToDoListNotFound(ToDoListId toDoListId);
}
