using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;

namespace TelreRex.Enterprise.Storage;

// Члены, которых нет ни в одной из частей: конструктор, помощники, которые вызывают собранные части, и недостающие члены интерфейсов.
public abstract partial class BaseImplementationStorage
{
    protected BaseImplementationStorage(IGuardantService guardantService, ILoggerFactory loggerFactory)
    {
        GuardantService = guardantService;
        LoggerFactory = loggerFactory;
    }

    #region Video servers configuration

    private async Task<bool> TryAddServerConfigurationToDatabaseAsync(VideoServerConfiguration cfg, IV iv, EncryptedValue<byte[]> publicKey,
        EncryptedValue<string> password, IAddConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        context.ServerConfigurations.Add(new ServerConfigurationDTO(cfg.ServerId.ToString(), publicKey.Value, password.Value, publicKey.Method,
            iv.Value, cfg.LastKnownTitle));

        var result = await SaveChangesAnd(CheckUniqueViolation, context, reporter.ConfigurationAlreadyExist, cancellationToken);
        // The added event is raised only after a successful save.
        if (result)
            VideoServerAdded?.Invoke(cfg.ServerId, cfg);

        return result;
    }

    private async Task<bool> TryValidateIsNewIdAvailableAsync(VideoServerId newServerId, IUpdateIdOnExistingConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        if (!await context.ServerConfigurations.AnyAsync(r => r.InternalId == newServerId.ToString(), cancellationToken))
            return true;

        reporter.ConfigurationAlreadyExist();
        return false;
    }

    private async Task<bool> TryExecuteUpdateIdAsync(VideoServerId oldServerId, VideoServerId newServerId,
        IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        // SingleOrDefaultAsync throws if more than one row has this id.
        var dto = await context.ServerConfigurations.SingleOrDefaultAsync(r => r.InternalId == oldServerId.ToString(), cancellationToken);
        if (dto is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        dto.InternalId = newServerId.ToString();
        // ConfigurationAlreadyExist is also the failure callback here, because the new id can be
        // taken between the separate availability check and this save.
        return await SaveChangesAnd(CheckUniqueViolation, context, reporter.ConfigurationAlreadyExist, cancellationToken);
    }

    private async Task<bool> TryValidateExistenceAsync(VideoServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        if (await context.ServerConfigurations.AnyAsync(r => r.InternalId == serverId.ToString(), cancellationToken))
            return true;

        reporter.ServerNotFound();
        return false;
    }

    private async Task<bool> TryUpdateLastKnownTitleOnExistingAsync(VideoServerId serverId, string title, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        // Returns false when no row has this id. Unlike the existence check, nothing is reported.
        return await context.ServerConfigurations.Where(r => r.InternalId == serverId.ToString())
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LastKnowTitle, title), cancellationToken) > 0;
    }

    #endregion

    #region Roles

    private static async Task<IReadOnlyList<RoleId>> GetIdsForRolesHasInheritedPermissionsAsync(DBContext context, IServerId serverId,
        CancellationToken cancellationToken)
    {
        var internalId = serverId.ToString();
        // A role counts when any of its video or analytics server permissions refers to this id
        // string.
        return await context.Roles
            .Where(r => r.ServerPermissions.Any(p => p.InternalId == internalId) || r.AnalyticsServerPermissions.Any(p => p.InternalId == internalId))
            .Select(r => new RoleId(r.Id))
            .ToListAsync(cancellationToken);
    }

    #endregion

    #region Events handling

    public async Task<bool> TryRemoveGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();
        // триггеры группы отвязываются, как при удалении одного триггера: без списка дел и каналов
        var triggers = deleteContext.EventsHandlingTriggers.Where(t => t.GroupId == groupId.InternalId);
        // The trigger query is not loaded. Both bulk statements below embed it as a subquery and
        // run directly in the database, outside SaveChanges.
        await deleteContext.EventsHandlingTriggersChannels.Where(c => triggers.Any(t => t.Id == c.TriggerId)).ExecuteDeleteAsync(cancellationToken);
        await triggers.ExecuteUpdateAsync(s => s.SetProperty(t => t.ToDoListId, (Guid?)null), cancellationToken);
        // Zero deleted rows means the group does not exist, and then no change events are raised.
        if (await deleteContext.EventsHandlingConfigGroups.Where(g => g.Id == groupId.InternalId).ExecuteDeleteAsync(cancellationToken) == 0)
        {
            reporter.GroupNotFound(groupId);
            return false;
        }

        ConfigGroupRolesChanged?.Invoke();
        ConfigGroupTriggersChanged?.Invoke();
        return true;
    }

    private async Task<IReadOnlyList<HandlingEventHistoryBase>> TryGetHistoryAsync(
        Func<IQueryable<HandlingEventHistoryDTO>, Task<HandlingEventHistoryDTO[]>> query, IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();
        // The caller's delegate decides filtering, order and limit, and actions are always
        // included.
        var dtos = await query(readContext.EventsHandlingHistory.AsNoTracking().Include(h => h.Actions));
        var triggers = await readContext.EventsHandlingTriggers.AsNoTracking()
            .Select(t => new TriggerIdentity(new TriggerId(t.Id), t.Name))
            .ToListAsync(cancellationToken);

        // A history that fails conversion is dropped instead of failing the whole call.
        return dtos.Select(dto => TryConvert(dto, triggers, reporter, out var history) ? history : null)
            .Where(history => history != null)
            .Cast<HandlingEventHistoryBase>()
            .ToList();
    }

    #endregion

    #region User actions

    async Task IUserActionsRepository.RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var removeContext = GetContext();
        // Every user action of the server is removed at once, and having no matching rows is not
        // an error.
        await removeContext.UserActions.Where(d => d.ServerId == serverId.ToString()).ExecuteDeleteAsync(cancellationToken);
    }

    private sealed partial class UserActionsFilterBuilder
    {
        public IUserActionsFilterBuilder IncludePinsSwitching(VideoServerId serverId, uint channelId, uint pinId, bool? state)
        {
            // Channel and pin ids are cast to int to match the stored columns; in an unchecked
            // context 4294967295 becomes -1. A null state matches either state.
            Expression<Func<UserActionDTO, bool>> expression = dto =>
                dto.ServerId == serverId.ToString()
                && dto is SwitchedOutPin
                && ((SwitchedOutPin)dto).Details.ChannelId == (int)channelId
                && ((SwitchedOutPin)dto).Details.PinId == (int)pinId
                && (state == null || ((SwitchedOutPin)dto).Details.State == state);

            // The first Include call sets the filter and each later one is ORed in, so an action
            // that passes any included clause is selected.
            _orExpressions = _orExpressions == null ? expression : Or(_orExpressions, expression);
            return this;
        }

        public IUserActionsFilterBuilder IncludeExports(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range)
        {
            // Channel ids become strings for the JSON lookup; for example, [1, 5] gives ["1",
            // "5"].
            var search = channels.Select(i => i.ToString()).ToArray();
            // The ticks are kept as they are and only marked as UTC, so no time-zone shift is
            // applied.
            var start = new DateTime(range.Start.Ticks, DateTimeKind.Utc);
            var end = new DateTime(range.End.Ticks, DateTimeKind.Utc);

            Expression<Func<UserActionDTO, bool>> expression = dto =>
                dto.ServerId == serverId.ToString()
                && dto is ExportedChannels
                && EF.Functions.JsonExistAny(((ExportedChannels)dto).Details.Video, search)
                && ((ExportedChannels)dto).Details.Start <= end && ((ExportedChannels)dto).Details.End >= start;

            _orExpressions = _orExpressions == null ? expression : Or(_orExpressions, expression);
            return this;
        }

        public IUserActionsFilterBuilder IncludePtz(VideoServerId serverId, IReadOnlyList<uint> channels)
        {
            var search = channels.Select(i => i.ToString()).ToArray();

            Expression<Func<UserActionDTO, bool>> expression = dto =>
                dto.ServerId == serverId.ToString()
                && dto is RotatedCamera
                && EF.Functions.JsonExistAny(((RotatedCamera)dto).Details.ChannelId, search);

            _orExpressions = _orExpressions == null ? expression : Or(_orExpressions, expression);
            return this;
        }

        public IUserActionsFilterBuilder IncludeEventsRaising(VideoServerId serverId, int eventId)
        {
            Expression<Func<UserActionDTO, bool>> expression = dto =>
                dto.ServerId == serverId.ToString()
                && dto is RanEvent
                && ((RanEvent)dto).Details.EventId == eventId;

            _orExpressions = _orExpressions == null ? expression : Or(_orExpressions, expression);
            return this;
        }
    }

    #endregion
}
