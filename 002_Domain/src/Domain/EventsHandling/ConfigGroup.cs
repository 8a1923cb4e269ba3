using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Группа конфигурации обработки событий: роли операторов и триггеры
/// </summary>
public sealed record ConfigGroup(ConfigGroupId Id, string Name, IReadOnlyList<RoleEntry> Roles,
    IReadOnlyList<Trigger> Triggers);
