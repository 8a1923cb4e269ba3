namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

/// <summary>
/// Идентификатор и имя группы конфигурации обработки событий
/// </summary>
public sealed record ConfigGroupIdentity(ConfigGroupId Id, string Name);
