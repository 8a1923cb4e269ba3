/*
 * Stores the events-handling configuration in an Entity Framework Core database: config groups,
 * the role entries attached to them, and their triggers. Each method opens its own context through
 * GetContext and disposes it when the method ends. When a group or role is missing, the method
 * tells the supplied reporter and returns null or false. Role priority is kept as a list of role
 * ids in the group's RolesOrder, and the role methods update that list in the same save as the
 * role entry rows. Role changes raise ConfigGroupRolesChanged only after their save has finished.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.Storage;


public abstract partial class BaseImplementationStorage :
    IStorage,
    IVideoServersConfigurationRepository,
    IAnalyticsServersConfigurationRepository,
    IUsersRepository,
    IRolesRepository,
    IChannelsReservingConfigStorage,
    IChannelsReservingStateStorage,
    IChannelsReservingHistoryStorage,
    IUserActionsRepository,
    IUserActionsWriter,
    IEventsHandlingConfigStorage,
    IEventsHandlingHistoryStorage,
    IEventsHandlingHistoryWriter
{
    #region Config groups
    public async Task<ConfigGroup?> TryGetGroupAsync(ConfigGroupId groupId,
                                                     IConfigGroupOperationReporter reporter,
                                                     CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        // Read-only lookup, so nothing is tracked; roles come in through Include, and a missing id
        // ends here with GroupNotFound.
        var groupDto = await readContext.EventsHandlingConfigGroups.AsNoTracking()
            .Include(g => g.Roles).FirstOrDefaultAsync(g => g.Id == groupId.InternalId, cancellationToken);
        if(groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        // Triggers and their channels are loaded in a second query for the same group id and set
        // on the untracked DTO, so Convert receives the group with both roles and triggers filled
        // in.
        groupDto.Triggers = await readContext.EventsHandlingTriggers.AsNoTracking()
            .Where(t => t.GroupId == groupId.InternalId)
            .Include(t => t.Channels)
            .ToListAsync(cancellationToken);

        // The to-do list names are read through the same context and passed to Convert, which
        // resolves the trigger references against them.
        var toDoLists = await GetToDoListsNamesInternal(readContext, cancellationToken);

        return Convert(groupDto, toDoLists, reporter);
    }

    public async Task<ConfigGroup?> TryAddGroupAsync(string name,
                                                     IAddConfigGroupReporter reporter,
                                                     CancellationToken cancellationToken)
    {
        // Null, empty or whitespace-only names are rejected before any context is opened.
        if(string.IsNullOrWhiteSpace(name))
        {
            reporter.InvalidName(name);
            return null;
        }

        await using var writeContext = GetContext();

        // The duplicate check compares names for equality in the database query, and the new group
        // is never added if a match exists.
        if(await writeContext.EventsHandlingConfigGroups.Where(g => g.Name == name).AnyAsync(cancellationToken))
        {
            reporter.TheSameNameAlreadyExist(name);
            return null;
        }

        var groupDto = EventsHandlingConfigGroupDTO.Create(name);

        await writeContext.EventsHandlingConfigGroups.AddAsync(groupDto, cancellationToken);
        await writeContext.SaveChangesAsync(cancellationToken);

        // groupDto.Id is read after SaveChangesAsync, when EF Core has filled in the generated
        // key. A new group starts with no roles and no triggers.
        return new ConfigGroup(new ConfigGroupId(groupDto.Id), groupDto.Name, Array.Empty<RoleEntry>(), Array.Empty<Trigger>());
    }

    public async Task<ConfigGroupIdentity?> TryUpdateGroupAsync(ConfigGroupId groupId,
                                                                string name,
                                                                IConfigGroupOperationReporter reporter,
                                                                CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();

        // The group is loaded with tracking so that a change to Name is written by
        // SaveChangesAsync.
        var groupDto = await updateContext.EventsHandlingConfigGroups.FirstOrDefaultAsync(g => g.Id == groupId.InternalId,
                                                                                          cancellationToken);
        if(groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        // The database is written only when the name actually differs.
        if(groupDto.Name != name)
        {
            groupDto.Name = name;

            await updateContext.SaveChangesAsync(cancellationToken);
        }

        // The result echoes the requested id and name whether or not anything was saved.
        return new ConfigGroupIdentity(groupId, name);
    }
    #endregion Config groups

    #region Roles entries
    public async Task<IReadOnlyList<RoleEntry>?> TryGetGroupRolesAsync(ConfigGroupId groupId,
                                                                      IConfigGroupOperationReporter reporter,
                                                                      CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var groupDto = await readContext.EventsHandlingConfigGroups.AsNoTracking()
            .Where(dto => dto.Id == groupId.InternalId)
            .Include(g => g.Roles)
            .FirstOrDefaultAsync(cancellationToken);
        if(groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        // Roles are sorted by where their RoleId sits in RolesOrder. For example, RolesOrder [7,
        // 3, 9] returns the entries for 7, 3, 9 in that order. A role id missing from RolesOrder
        // gets IndexOf -1 and sorts ahead of all listed ones.
        return groupDto.Roles.Order(Comparer<RoleEntryDTO>.Create((x, y) => groupDto.RolesOrder.IndexOf(x.RoleId).CompareTo(groupDto.RolesOrder.IndexOf(y.RoleId)))).Select(Convert).ToList();
    }

    public async Task<RoleEntry?> TryAddRoleToGroupAsync(AddRoleEntryRequest request,
                                                        IAddRoleEntryReporter reporter,
                                                        CancellationToken cancellationToken)
    {
        var groupId = request.GroupId;
        var roleId = request.RoleId;

        await using var writeContext = GetContext();

        var groupDto = await writeContext.EventsHandlingConfigGroups.Where(dto => dto.Id == groupId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);
        if(groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        // The name is kept so the duplicate report can include it.
        var groupName = groupDto.Name;

        // The new role goes to the end of the priority list. With two roles already listed, its
        // index becomes 2.
        groupDto.RolesOrder.Add(request.RoleId.InternalId);
        var index = groupDto.RolesOrder.Count - 1;

        var times = request.EscalateTimes;

        var roleDto = RoleEntryDTO.Create(groupDto, roleId.InternalId, Duration.FromTimeSpan(times.Low),
                                          Duration.FromTimeSpan(times.Medium), Duration.FromTimeSpan(times.High), Duration.FromTimeSpan(times.Critical));

        writeContext.EventsHandlingRolesEntries.Add(roleDto);

        // SaveChangesAnd gets a check for a primary-key violation on EventsHandlingRolesEntries.
        // On that violation the reporter is told the role is already in the group and null is
        // returned. The RolesOrder append is part of the same save.
        if (!await SaveChangesAnd(ex => CheckConstraintViolation(ex, "PK_EventsHandlingRolesEntries"), writeContext,
            () => reporter.RoleEntryAlreadyExistInGroup(groupId, groupName, roleId),
            cancellationToken))
            return null;
        
        var roleEntry = Convert(roleDto, index);

        // Subscribers are notified only after the entry has been saved.
        ConfigGroupRolesChanged?.Invoke();
        return roleEntry;
    }

    public async Task<RoleEntry?> TryUpdateRoleInGroupAsync(UpdateRoleEntryRequest request,
                                                           IRoleEntryOperationReporter reporter,
                                                           CancellationToken cancellationToken)
    {
        var groupId = request.GroupId;
        var roleId = request.RoleId;

        await using var updateContext = GetContext();

        // Group is included and tracked, so edits to its RolesOrder are saved together with the
        // role entry.
        var roleDto = await updateContext.EventsHandlingRolesEntries
            .Where(dto => dto.Group.Id == groupId.InternalId && dto.RoleId == roleId.InternalId)
            .Include(dto => dto.Group)
            .FirstOrDefaultAsync(cancellationToken);
        if(roleDto == null)
        {
            reporter.RoleNotFoundInGroup(groupId, roleId);
            return null;
        }

        // Moving a role removes its id and inserts it again at min(count, priority). For example,
        // [7, 3, 9] with role 9 at priority 0 becomes [7, 3], then [9, 7, 3]. A priority of 10 is
        // clamped to the end.
        if(request.RolePriority != null)
        {
            roleDto.Group.RolesOrder.Remove(roleId.InternalId);
            roleDto.Group.RolesOrder.Insert(Math.Min(roleDto.Group.RolesOrder.Count, (int)request.RolePriority.Value), roleId.InternalId);
        }

        // Each escalation time is set only when it is supplied and its Duration differs from the
        // stored one. Times the request leaves null stay as they are.
        if(request.EscalateTimes != null)
        {
            if((request.EscalateTimes.Low != null) && (roleDto.LowSeverityEscalateTime != Duration.FromTimeSpan(request.EscalateTimes.Low.Value)))
                roleDto.LowSeverityEscalateTime = Duration.FromTimeSpan(request.EscalateTimes.Low.Value);

            if((request.EscalateTimes.Medium != null) && (roleDto.MediumSeverityEscalateTime != Duration.FromTimeSpan(request.EscalateTimes.Medium.Value)))
                roleDto.MediumSeverityEscalateTime = Duration.FromTimeSpan(request.EscalateTimes.Medium.Value);

            if((request.EscalateTimes.High != null) && (roleDto.HighSeverityEscalateTime != Duration.FromTimeSpan(request.EscalateTimes.High.Value)))
                roleDto.HighSeverityEscalateTime = Duration.FromTimeSpan(request.EscalateTimes.High.Value);

            if((request.EscalateTimes.Critical != null) && (roleDto.CriticalSeverityEscalateTime != Duration.FromTimeSpan(request.EscalateTimes.Critical.Value)))
                roleDto.CriticalSeverityEscalateTime = Duration.FromTimeSpan(request.EscalateTimes.Critical.Value);
        }

        await updateContext.SaveChangesAsync(cancellationToken);

        // The index is read after any move, so it reflects the new position.
        var roleEntry = Convert(roleDto, roleDto.Group.RolesOrder.IndexOf(roleDto.RoleId));

        // The event is raised after every successful update, even one that changed nothing.
        ConfigGroupRolesChanged?.Invoke();
        return roleEntry;
    }

    public async Task<bool> TryRemoveRoleFromGroupAsync(ConfigGroupId groupId,
                                                        Domain.Shared.RoleId roleId,
                                                        IRoleEntryOperationReporter reporter,
                                                        CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();

        var roleDto = await deleteContext.EventsHandlingRolesEntries
            .Where(dto => dto.Group.Id == groupId.InternalId && dto.RoleId == roleId.InternalId)
            .Include(dto => dto.Group)
            .FirstOrDefaultAsync(cancellationToken);
        if(roleDto == null)
        {
            reporter.RoleNotFoundInGroup(groupId, roleId);
            return false;
        }

        // The id is removed from RolesOrder and the row is deleted in the same save, keeping the
        // priority list and the entries in step.
        roleDto.Group.RolesOrder.Remove(roleId.InternalId);
        deleteContext.EventsHandlingRolesEntries.Remove(roleDto);

        await deleteContext.SaveChangesAsync(cancellationToken);

        ConfigGroupRolesChanged?.Invoke();
        return true;
    }
    #endregion Roles entries

    #region Triggers
    public async Task<IReadOnlyList<Trigger>?> TryGetGroupTriggersAsync(ConfigGroupId groupId,
                                                                        IConfigGroupOperationReporter reporter,
                                                                        CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        // All triggers of the group are loaded untracked, together with their channels.
        var dtos = await readContext.EventsHandlingTriggers.AsNoTracking()
            .Where(dto => dto.GroupId == groupId.InternalId)
            .Include(t => t.Channels)
            .ToArrayAsync(cancellationToken);
        // An empty result can mean a group with no triggers or no group at all. The extra
        // existence query tells them apart, and an existing group with no triggers returns an
        // empty list.
        if((dtos.Length == 0)
            && !readContext.EventsHandlingConfigGroups.Any(g => g.Id == groupId.InternalId))
        {
            reporter.GroupNotFound(groupId);
            return null;
        }

        var toDoLists = await GetToDoListsNamesInternal(readContext, cancellationToken);

        return dtos.Select(t => Convert(t, toDoLists.FirstOrDefault(l => l.Id.InternalId == t.ToDoListId), reporter)).ToList();
    }
    #endregion Triggers
}
