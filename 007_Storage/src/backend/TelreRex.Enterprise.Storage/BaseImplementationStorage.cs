using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AnalyticsEventTrigger = TelreRex.Enterprise.Domain.EventsHandling.AnalyticsEventTrigger;
using Trigger = TelreRex.Enterprise.Domain.EventsHandling.Trigger;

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
#if OUT_OF_BUILD // the same declarations as Storage/BaseImplementationStorage.cs, the copy built
    protected abstract DBContext GetContext();
    
    protected abstract bool CheckForeignKeyViolation(Exception exception);
#endif
    
    #region EventsHandling
    
    public async Task<Trigger?> TryGetGroupTriggerAsync(TriggerId triggerId, ITriggerOperationReporter reporter, CancellationToken cancellationToken)
    {
        var readContext = GetContext();
        await using var ignored1 = readContext;

        var triggerDto = await readContext.EventsHandlingTriggers
            .Where(dto => dto.Id == triggerId.InternalId && dto.GroupId != null)
            .Include(t => t.Channels).Include(t => t.ToDoList).FirstOrDefaultAsync(cancellationToken);
        
        if (triggerDto == null)
        {
            reporter.TriggerNotFound(triggerId);
            return null;
        }
        
        return Convert(triggerDto, ConvertToIdentityOrNull(triggerDto.ToDoList), reporter);
    }
    
    public async Task<AnalyticsEventTrigger?> TryAddTriggerToGroupAsync(ConfigGroupId groupId, AddAnalyticsEventTriggerRequest request, IAddTriggerReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            reporter.InvalidTriggerName(request.Name!);
            return null;
        }
        
        var writeContext = GetContext();
        await using var ignored = writeContext;

        var groupDto = await writeContext.EventsHandlingConfigGroups.Where(dto => dto.Id == groupId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);

        if (groupDto == null)
        {
            reporter.GroupNotFound(groupId);
            return null;
        }
        
        var channelsDtos = Convert(request.Channels, reporter);
        var triggerDto = AnalyticsEventTriggerDTO.Create(groupDto, channelsDtos, request.EventKind.InternalName, request.Expression, request.Name!, request.Severity, NodaTime.Duration.FromTimeSpan(request.SilenceTime));

        if (request.ToDoListId != null)
            triggerDto.ToDoList = await TryGetToDoListInternalAsync(writeContext, request.ToDoListId.Value, reporter, cancellationToken);
        
        writeContext.EventsHandlingTriggers.Add(triggerDto);
        await writeContext.SaveChangesAsync(cancellationToken);
        
        var trigger = Convert(triggerDto, ConvertToIdentityOrNull(triggerDto.ToDoList), reporter);
        
        ConfigGroupTriggersChanged?.Invoke();
        return trigger;
    }
    
#if OUT_OF_BUILD // broken (RequestProperty, Expression, ReplaceChannels exist nowhere); the copy built is Storage/BaseImplementationStorage.RolesAndTriggersUpdates.cs TryUpdateTriggerAsync
    public async Task<AnalyticsEventTrigger?> TryUpdateTriggerAsync(TriggerId triggerId, UpdateAnalyticsEventTriggerRequest request, ITriggerOperationReporter reporter, CancellationToken cancellationToken)
    {
        var updateContext = GetContext();
        await using var ignored = updateContext;

        var triggerDto = await updateContext.EventsHandlingTriggers
            .Where(dto => dto.Id == triggerId.InternalId && dto.GroupId != null)
            .OfType<AnalyticsEventTriggerDTO>().Include(t => t.Channels).Include(t => t.ToDoList).FirstOrDefaultAsync(cancellationToken);
        
        if (triggerDto == null)
        {
            reporter.TriggerNotFound(triggerId);
            return null;
        }
        
        if (request.Name != null)
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                reporter.InvalidTriggerName(request.Name);
                return null;
            }
            
            if (triggerDto.Name != request.Name)
                triggerDto.Name = request.Name;
        }
        
        string? expression = request.Expression switch
        {
            RequestProperty<string>.Set setExpression => setExpression.Value,
            RequestProperty<string>.Clear => null,
            _ => null
        };
        
        if (expression != null && triggerDto.Expression != expression)
            triggerDto.Expression = expression;

        if (request.Channels is RequestProperty<IReadOnlyList<IChannelId>>.Set channelsSet)
        {
            var dtos = Convert(channelsSet.Value, reporter);
            triggerDto.ReplaceChannels(dtos);
        }
        else if (request.Channels is RequestProperty<IReadOnlyList<IChannelId>>.Clear)
            triggerDto.Channels.Clear();
        
        if (request.Severity.HasValue && triggerDto.Severity != request.Severity.Value)
            triggerDto.Severity = request.Severity.Value;
        
        if (request.SilenceTime.HasValue && triggerDto.SilenceTime.ToTimeSpan() != request.SilenceTime.Value)
            triggerDto.SilenceTime = NodaTime.Duration.FromTimeSpan(request.SilenceTime.Value);
        
        switch (request.ToDoListId)
        {
            case RequestProperty<ToDoListId>.Set setToDo:
                triggerDto.ToDoList = await TryGetToDoListInternalAsync(updateContext, setToDo.Value, reporter, cancellationToken);
                break;
            case RequestProperty<ToDoListId>.Clear:
                triggerDto.ToDoList = null;
                break;
        }
        
        await updateContext.SaveChangesAsync(cancellationToken);
        var analyticsTrigger = Convert(triggerDto, ConvertToIdentityOrNull(triggerDto.ToDoList), reporter);
        
        ConfigGroupTriggersChanged?.Invoke();
        return analyticsTrigger;
    }
#endif

    public async Task<bool> TryRemoveAnalyticsTriggerFromGroupAsync(ConfigGroupId groupId, TriggerId triggerId, ITriggerOperationReporter reporter, CancellationToken cancellationToken)
    {
        var deleteContext = GetContext();
        await using var ignored = deleteContext;

        var triggerDto = await deleteContext.EventsHandlingTriggers.Where(dto => dto.Id == triggerId.InternalId && dto.GroupId == groupId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);
        
        if (triggerDto == null)
        {
            reporter.TriggerNotFound(triggerId);
            return false;
        }
        
        triggerDto.ToDoListId = null;
        triggerDto.GroupId = null;
        await deleteContext.SaveChangesAsync(cancellationToken);

        await deleteContext.EventsHandlingTriggersChannels.Where(c => c.TriggerId == triggerId.InternalId).ExecuteDeleteAsync(cancellationToken);
        
        ConfigGroupTriggersChanged?.Invoke();
        return true;
    }

    public async Task<IReadOnlyList<TriggerIdentity>> TryGetAllTriggersAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var readContext = GetContext();
        await using var ignored = readContext;

        return await readContext.EventsHandlingTriggers.AsNoTracking()
            .OrderBy(dto => dto.Name)
            .Select(dto => new TriggerIdentity(new TriggerId(dto.Id), dto.Name)).ToArrayAsync(cancellationToken);
    }
    
    #region to do lists
    
    public async Task<IReadOnlyList<ToDoListIdentity>> TryGetToDoListsNamesAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var readContext = GetContext();
        await using var ignored = readContext;

        var identities = await GetToDoListsNamesInternal(readContext, cancellationToken);
        return identities;
    }
    
    public async Task<ToDoList?> TryGetToDoListAsync(ToDoListId toDoListId, IToDoListReadOperationReporter reporter, CancellationToken cancellationToken)
    {
        var readContext = GetContext();
        await using var ignored = readContext;

        var toDoListDto = await readContext.EventsHandlingToDoLists.AsNoTracking().Where(l => l.Id == toDoListId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);
        
        if (toDoListDto == null)
        {
            reporter.ToDoListNotFound(toDoListId);
            return null;
        }

        var toDoList = Convert(toDoListDto);
        return toDoList;
    }
    
    public async Task<ToDoList?> TryAddToDoListAsync(string name, IReadOnlyList<string> actions, IToDoListWriteOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            reporter.InvalidToDoListName(name!);
            return null;
        }
        
        var dto = new ToDoListDTO(name, string.Join('\n', actions));
        var writeContext = GetContext();
        await using var ignored = writeContext;

        await writeContext.EventsHandlingToDoLists.AddAsync(dto, cancellationToken);
        await writeContext.SaveChangesAsync(cancellationToken);

        return Convert(dto);
    }
    
    public async Task<ToDoList?> TryUpdateToDoListAsync(ToDoListId toDoListId, string? name, IReadOnlyList<string>? actions, IToDoListWriteOperationReporter reporter, CancellationToken cancellationToken)
    {
        var updateContext = GetContext();
        await using var ignored = updateContext;

        var dto = await updateContext.EventsHandlingToDoLists.Where(l => l.Id == toDoListId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);

        if (dto == null)
        {
            reporter.ToDoListNotFound(toDoListId);
            return null;
        }

        if (name != null)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                reporter.InvalidToDoListName(name);
                return null;
            }

            if (dto.Name != name)
                dto.Name = name;
        }

        if (actions != null)
        {
            var actionsValue = string.Join('\n', actions);
            
            if (dto.Actions != actionsValue)
                dto.Actions = actionsValue;
        }

        await updateContext.SaveChangesAsync(cancellationToken);
        
        return Convert(dto);
    }
    
    public async Task<bool> TryRemoveToDoListAsync(ToDoListId toDoListId, IRemoveToDoListReporter reporter, CancellationToken cancellationToken)
    {
        var deleteContext = GetContext();
        await using var ignored = deleteContext;

        var dto = await deleteContext.EventsHandlingToDoLists.FindAsync(new object?[] { toDoListId.InternalId }, cancellationToken);
        
        if (dto == null)
        {
            reporter.ToDoListNotFound(toDoListId);
            return false;
        }
        
        deleteContext.EventsHandlingToDoLists.Remove(dto);
        if (!await SaveChangesAnd(CheckForeignKeyViolation, deleteContext, () => reporter.SomeTriggersHaveReferencesToThisTodoList(toDoListId), cancellationToken))
            return false;

        return true;
    }
    
    private static Task<ToDoListIdentity[]> GetToDoListsNamesInternal(DBContext readContext, CancellationToken cancellationToken)
    {
        return readContext.EventsHandlingToDoLists.Select(dto => new ToDoListIdentity(new ToDoListId(dto.Id), dto.Name))
            .ToArrayAsync(cancellationToken);
    }
    
    public async Task ProcessMarkedAsRemoved(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var deleteContext = GetContext();
        await using var ignored = deleteContext;

        var markedTriggerDtos = await deleteContext.EventsHandlingTriggers.Where(t => t.GroupId == null).Select(t => t.Id)
            .ToArrayAsync(cancellationToken);
        
        foreach (var id in markedTriggerDtos)
        {
            try
            {
                await deleteContext.EventsHandlingTriggers.Where(t => t.Id == id).ExecuteDeleteAsync(cancellationToken);
            }
            catch (Exception e)
            {
                if (!CheckForeignKeyViolation(e))
                    reporter.UnknownError(e);
            }
        }
    }
    
    #endregion
    
    #region to do lists helpers
    
    private async Task<ToDoListDTO?> TryGetToDoListInternalAsync(DBContext context, ToDoListId toDoListId, IToDoListReadOperationReporter reporter, CancellationToken cancellationToken)
    {
        if (toDoListId.InternalId == Guid.Empty)
            return null;
        
        var toDoListDto = await context.EventsHandlingToDoLists.Where(l => l.Id == toDoListId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);
        
        if (toDoListDto == null)
        {
            reporter.ToDoListNotFound(toDoListId);
            return null;
        }

        return toDoListDto;
    }
    
    #endregion
    
    #region converters
    
    private static ConfigGroup Convert(EventsHandlingConfigGroupDTO dto, IReadOnlyList<ToDoListIdentity> toDoLists, IRepositoryReporter reporter)
    {
        var rolesComparer = Comparer<RoleEntryDTO>.Create((x, y) =>
            dto.RolesOrder.IndexOf(x.RoleId).CompareTo(dto.RolesOrder.IndexOf(y.RoleId)));
        
        var roles = dto.Roles.Order(rolesComparer)
            .Select((role, index) => Convert(role, index)).ToList();
        
        var triggers = dto.Triggers
            .Select(t => Convert(t, toDoLists.FirstOrDefault(l => t.ToDoListId.HasValue && l.Id.InternalId == t.ToDoListId.Value), reporter))
            .ToList();
        
        return new ConfigGroup(new ConfigGroupId(dto.Id), dto.Name, roles, triggers);
    }
    
    private static RoleEntry Convert(RoleEntryDTO dto, int index)
    {
        var escalateTimes = new EscalateTimes(
            dto.LowSeverityEscalateTime.ToTimeSpan(),
            dto.MediumSeverityEscalateTime.ToTimeSpan(),
            dto.HighSeverityEscalateTime.ToTimeSpan(),
            dto.CriticalSeverityEscalateTime.ToTimeSpan());
        
        return new RoleEntry(new RoleId(dto.RoleId), (byte)index, escalateTimes);
    }
    
    private static Trigger Convert(TriggerDTO dto, ToDoListIdentity? toDoList, IRepositoryReporter reporter)
    {
        var triggerId = new TriggerId(dto.Id);
        
        if (dto is AnalyticsEventTriggerDTO analyticsDto)
            return Convert(analyticsDto, toDoList, reporter);
        
        reporter.UnsupportedType(dto.GetType());
        var channels = Convert(dto.Channels, reporter);
        
        return new InvalidTrigger($"Type '{dto.GetType()}' is unknown", triggerId, dto.Name, channels, dto.Severity, dto.SilenceTime.ToTimeSpan(), toDoList);
    }
    
    #endregion
    
    #endregion
}
