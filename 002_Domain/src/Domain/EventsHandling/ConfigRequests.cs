using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Добавление роли в группу
/// </summary>
public sealed record AddRoleEntryRequest(ConfigGroupId GroupId, RoleId RoleId, EscalateTimes EscalateTimes);

/// <summary>
/// Изменение роли в группе; null - не менять
/// </summary>
public sealed record UpdateRoleEntryRequest(ConfigGroupId GroupId, RoleId RoleId, uint? RolePriority,
    UpdateEscalateTimesRequest? EscalateTimes);

/// <summary>
/// Изменение времени до эскалации; null - не менять
/// </summary>
public sealed record UpdateEscalateTimesRequest(TimeSpan? Low, TimeSpan? Medium, TimeSpan? High, TimeSpan? Critical);

/// <summary>
/// Добавление триггера на событие сервера аналитики
/// </summary>
public sealed record AddAnalyticsEventTriggerRequest(string Name, IReadOnlyList<IChannelId> Channels,
    AnalyticsEventKind EventKind, string Expression, HandlingEventSeverity Severity, TimeSpan SilenceTime,
    ToDoListId? ToDoListId);

/// <summary>
/// Изменение триггера на событие сервера аналитики; null - не менять
/// </summary>
public sealed record UpdateAnalyticsEventTriggerRequest(string? Name, IReadOnlyList<IChannelId>? Channels,
    AnalyticsEventKind? EventKind, string? Expression, HandlingEventSeverity? Severity, TimeSpan? SilenceTime,
    ToDoListId? ToDoListId);
