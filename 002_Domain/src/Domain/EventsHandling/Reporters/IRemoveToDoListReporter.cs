/*
 * Adds to to-do list reporting the case of triggers still referring to the list.
 */
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IRemoveToDoListReporter : IToDoListReadOperationReporter
{
    void SomeTriggersHaveReferencesToThisTodoList(ToDoListId toDoListId);
}
