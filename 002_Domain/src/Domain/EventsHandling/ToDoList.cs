using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Список действий оператора
/// </summary>
public sealed record ToDoList(ToDoListId Id, string Name, IReadOnlyList<string> Actions);
