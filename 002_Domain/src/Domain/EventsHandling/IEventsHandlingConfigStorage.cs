/*
 * Declares the storage of event-handling configuration: groups with their roles and triggers, and
 * to-do lists. Nearly every method is a Try operation with a nullable or bool result. Each takes a
 * reporter whose interface names the failures it can describe, such as IAddConfigGroupReporter for
 * an invalid or duplicate name. Two events tell listeners that the roles or the triggers of a
 * group changed.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Хранилище конфигурации обработки событий: группы, роли, триггеры, списки действий
/// </summary>
public interface IEventsHandlingConfigStorage
{
    /// <summary>
    /// A parameterless Action tells subscribers only that some group's roles changed, so they must
    /// re-read what they need.
    /// </summary>
    event Action ConfigGroupRolesChanged;
    event Action ConfigGroupTriggersChanged;

    Task<Config?> TryGetEventsHandlingConfigAsync(IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<ConfigGroupIdentity>?> TryGetGroupsNamesAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken);
    Task<ConfigGroup?> TryGetGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken);
    Task<ConfigGroup?> TryAddGroupAsync(string name, IAddConfigGroupReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// Returns only the identity, not the full group with its roles and triggers.
    /// </summary>
    Task<ConfigGroupIdentity?> TryUpdateGroupAsync(ConfigGroupId groupId, string name, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken);
    Task<bool> TryRemoveGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<RoleEntry>?> TryGetGroupRolesAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken);
    Task<RoleEntry?> TryAddRoleToGroupAsync(AddRoleEntryRequest request, IAddRoleEntryReporter reporter,
        CancellationToken cancellationToken);
    Task<RoleEntry?> TryUpdateRoleInGroupAsync(UpdateRoleEntryRequest request, IRoleEntryOperationReporter reporter,
        CancellationToken cancellationToken);
    Task<bool> TryRemoveRoleFromGroupAsync(ConfigGroupId groupId, RoleId roleId, IRoleEntryOperationReporter reporter,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<Trigger>?> TryGetGroupTriggersAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken);
    /// <summary>
    /// Looks a trigger up by its id alone, without a group id, unlike the removal below.
    /// </summary>
    Task<Trigger?> TryGetGroupTriggerAsync(TriggerId triggerId, ITriggerOperationReporter reporter,
        CancellationToken cancellationToken);
    /// <summary>
    /// Add and update return AnalyticsEventTrigger, while the read methods return Trigger.
    /// </summary>
    Task<AnalyticsEventTrigger?> TryAddTriggerToGroupAsync(ConfigGroupId groupId, AddAnalyticsEventTriggerRequest request,
        IAddTriggerReporter reporter, CancellationToken cancellationToken);
    Task<AnalyticsEventTrigger?> TryUpdateTriggerAsync(TriggerId triggerId, UpdateAnalyticsEventTriggerRequest request,
        ITriggerOperationReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// Needs both the group id and the trigger id. Its reporter also derives from
    /// IToDoListReadOperationReporter, so to-do list lookups can be reported here too.
    /// </summary>
    Task<bool> TryRemoveAnalyticsTriggerFromGroupAsync(ConfigGroupId groupId, TriggerId triggerId,
        ITriggerOperationReporter reporter, CancellationToken cancellationToken);
    Task<IReadOnlyList<TriggerIdentity>?> TryGetAllTriggersAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ToDoListIdentity>?> TryGetToDoListsNamesAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken);
    Task<ToDoList?> TryGetToDoListAsync(ToDoListId toDoListId, IToDoListReadOperationReporter reporter,
        CancellationToken cancellationToken);
    /// <summary>
    /// A new list needs both a name and its actions, while in the update below either may be null.
    /// </summary>
    Task<ToDoList?> TryAddToDoListAsync(string name, IReadOnlyList<string> actions, IToDoListWriteOperationReporter reporter,
        CancellationToken cancellationToken);
    Task<ToDoList?> TryUpdateToDoListAsync(ToDoListId toDoListId, string? name, IReadOnlyList<string>? actions,
        IToDoListWriteOperationReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// Its reporter has a case for triggers that still refer to the list.
    /// </summary>
    Task<bool> TryRemoveToDoListAsync(ToDoListId toDoListId, IRemoveToDoListReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет триггеры, помеченные к удалению, на которые не ссылается журнал
    /// </summary>
    Task ProcessMarkedAsRemoved(IRepositoryReporter reporter, CancellationToken cancellationToken);
}
