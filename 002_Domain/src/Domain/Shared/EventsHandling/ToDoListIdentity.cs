namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

/// <summary>
/// Идентификатор и имя списка действий оператора
/// </summary>
public sealed record ToDoListIdentity(ToDoListId Id, string Name);
