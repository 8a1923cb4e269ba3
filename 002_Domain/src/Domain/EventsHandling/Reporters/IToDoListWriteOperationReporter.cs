/*
 * Adds an invalid list name to to-do list read reporting.
 */
namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IToDoListWriteOperationReporter : IToDoListReadOperationReporter
{
    void InvalidToDoListName(string name);
}
