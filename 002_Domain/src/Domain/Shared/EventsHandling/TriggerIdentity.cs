namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

/// <summary>
/// Идентификатор и имя триггера
/// </summary>
public sealed record TriggerIdentity(TriggerId Id, string Name);
