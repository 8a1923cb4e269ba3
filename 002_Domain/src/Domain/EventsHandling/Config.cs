namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Конфигурация обработки событий: все группы
/// </summary>
public sealed record Config(IReadOnlyList<ConfigGroup> Groups);
