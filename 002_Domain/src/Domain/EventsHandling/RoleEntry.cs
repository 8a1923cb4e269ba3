using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Роль в группе: приоритет (уровень эскалации, меньше - раньше) и время до эскалации
/// </summary>
public sealed record RoleEntry(RoleId RoleId, byte Priority, EscalateTimes EscalateTimes);
