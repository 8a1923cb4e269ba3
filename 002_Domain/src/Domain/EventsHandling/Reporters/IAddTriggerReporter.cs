using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IAddTriggerReporter : IConfigGroupOperationReporter
{
    void InvalidTriggerName(string requestName);
    void ToDoListNotFound(ToDoListId toDoListId);
}
