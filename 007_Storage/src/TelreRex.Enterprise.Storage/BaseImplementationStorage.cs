using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.Shared;
using System.Threading.Channels;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.EventsHandling;
using HandlingEventNotification = TelreRex.Enterprise.Domain.EventsHandling.HandlingEventNotification;
using HandlingEventHistoryDTO = TelreRex.Enterprise.Storage.Entities.EventsHandling.HandlingEventHistoryDTO;
using AnalyticsServerHandlingEventHistoryDTO = TelreRex.Enterprise.Storage.Entities.EventsHandling.AnalyticsServerHandlingEventHistoryDTO;
using HistoryActionBaseDTO = TelreRex.Enterprise.Storage.Entities.EventsHandling.HistoryActionBaseDTO;
using NodaTime;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Storage.Entities.UserActions;

namespace TelreRex.Enterprise.Storage
{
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
        #region Convert DTO to domain

        private static AnalyticsEventTrigger Convert(AnalyticsEventTriggerDTO dto, ToDoListIdentity? toDoList, IRepositoryReporter reporter)
        {
            var id = new TriggerId(dto.Id);
            var channels = Convert(dto.Channels, reporter);
            var kind = new AnalyticsEventKind(dto.EventKind);
            var silenceTime = dto.SilenceTime.ToTimeSpan();

            return new AnalyticsEventTrigger(id, dto.Name, channels, kind, dto.Args, dto.Severity, silenceTime, toDoList);
        }

        private static IReadOnlyList<IChannelId> Convert(IReadOnlyList<ChannelsDTO> channels, IRepositoryReporter reporter)
            => channels
                .SelectMany(t => t.ChannelIndices
                    .Select(i => (IChannelId)(t is VideoServerChannelsDTO ?
                        new ChannelId<VideoServerId>(VideoServerId.Parse(t.ServerId), i) :
                        new ChannelId<AnalyticsServerId>(AnalyticsServerId.Parse(t.ServerId), i)))
                    .ToList())
                .ToList();

        private static ToDoList Convert(ToDoListDTO dto)
        {
            var id = new ToDoListId(dto.Id);
            var actions = dto.Actions.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            return new ToDoList(id, dto.Name, actions);
        }

        #endregion

        #region Convert domain to DTO

        private static ToDoListIdentity? ConvertToIdentityOrNull(ToDoListDTO? dto)
        {
            if (dto == null) return null;

            var id = new ToDoListId(dto.Id);

            return new ToDoListIdentity(id, dto.Name);
        }

        private static List<ChannelsDTO> Convert(IReadOnlyList<IChannelId> channels, ICommonReporter reporter)
            => channels
                .GroupBy(c => c.ServerId)
                .Select(g => TryConvert(g.Key, g.Select(c => (byte) c.Index).ToArray(), reporter, out var dto) ?
                    dto : null)
                .Where(c => c != null)
                .ToList()!;
        
        private static bool TryConvert(IServerId serverId, byte[] indices, ICommonReporter reporter,
            [NotNullWhen(true)] out ChannelsDTO? dto)
        {
            switch (serverId)
            {
                case AnalyticsServerId dto2:
                    dto = new AnalyticsServerChannelsDTO
                    {
                        ServerId = $"{dto2}",
                        ChannelIndices = indices
                    };
                    return true;
                case VideoServerId dto1:
                    dto = new VideoServerChannelsDTO
                    {
                        ServerId = $"{dto1}",
                        ChannelIndices = indices
                    };
                    return true;
            }

            reporter.UnsupportedType(serverId.GetType());
            dto = null;

            return false;
        }

        #endregion

        #region IEventsHandlingHistoryStorage

        public async Task<EventFullDescription> TryAddEvent(DateTime now, AnalyticsEvent<AnalyticsServerId> @event,
            Trigger trigger, TimeSpan? escalateTime, string channelName, IRepositoryReporter reporter, CancellationToken cancellationToken)
        {
            var dto = AnalyticsServerHandlingEventHistoryDTO.Create(LocalDateTime.FromDateTime(now), $"{@event.ChannelId.ServerId}",
                @event.ChannelId.Index, @event.Id.InternalId, @event.EventKind.InternalName, @event.EventArgs, trigger.Id.InternalId);

            await using var writeContext = GetContext();

            await writeContext.EventsHandlingHistory.AddAsync(dto, cancellationToken);
            await writeContext.SaveChangesAsync(cancellationToken);

            return CreateEventDescription(new(dto.Id), now, @event, trigger, escalateTime, channelName);
        }

        public async Task<bool> TryAddNotification(HandlingEventNotification notification, IRepositoryReporter reporter, CancellationToken cancellationToken)
        {
            if (!CreateActionDTO(notification, reporter, out var dto))
                return false;

            await using var writeContext = GetContext();

            await writeContext.EventsHandlingHistoryActions.AddAsync(dto, cancellationToken);
            await writeContext.SaveChangesAsync(cancellationToken);

            return true;
        }

#if OUT_OF_BUILD // broken (context.EventsHandlingConfiguration, ToIdentity exist nowhere); the copy built is TelreRex.Server.Storage/BaseImplementationStorage.cs TryGetEvent
        public async Task<HandlingEventHistoryBase?> TryGetEvent(HandlingEventId eventId, IEventsHandlingHistoryReporter reporter, CancellationToken cancellationToken)
        {
            await using var readContext = GetContext();

            var dto = await readContext.EventsHandlingHistory
                .Where(e => e.Id == eventId.InternalId)
                .Include(e => e.Actions)
                .FirstOrDefaultAsync(cancellationToken);

            if (dto == null)
                return null;
            
            var triggers = await readContext.EventsHandlingConfiguration
                .ToArrayAsync(cancellationToken);
            
            return TryConvert(dto, triggers.Select(c => c.ToIdentity()).ToList(), reporter, out var history) ?
                history : null;
        }
#endif

        private static bool TryConvert(
            HandlingEventHistoryDTO dto,
            IReadOnlyList<TriggerIdentity> triggers,
            IRepositoryReporter reporter,
            [NotNullWhen(true)] out HandlingEventHistoryBase? eventHistory)
        {
            if (dto is AnalyticsServerHandlingEventHistoryDTO analyticsServerDto)
            {
                if (!AnalyticsServerId.TryCreate(dto.ServerId, out var serverId))
                {
                    reporter.DatabaseIntegrityViolated($"'{dto.ServerId}' isn't {nameof(AnalyticsServerId)}");
                    eventHistory = null;
                    return false;
                }

                var channelId = new ChannelId<AnalyticsServerId>(serverId, (uint)analyticsServerDto.ChannelIndex);
                var trigger = triggers.FirstOrDefault(t => t.Id.InternalId == dto.TriggerId) ??
                              new TriggerIdentity(new(dto.TriggerId), string.Empty);

                var actions = dto.Actions
                    .Select(actionDto => actionDto.ToDomainObject())
                    .OrderBy(action => action.TimeStamp)
                    .ToList();

                eventHistory = new HandlingEventHistory<AnalyticsServerId>(new(dto.Id),
                    dto.TimeStamp.ToDateTimeUnspecified(), channelId,
                    new(analyticsServerDto.EventId),
                    new(analyticsServerDto.EventKind),
                    analyticsServerDto.EventArgs,
                    trigger,
                    actions);
                return true;
            }

            reporter.UnsupportedType(dto.GetType());
            eventHistory = null;
            return false;
        }

#if OUT_OF_BUILD // broken (HandlingEventsFilterBuilderReference exists nowhere); the copy built is Storage/BaseImplementationStorage.HistoryAndServerConfiguration.cs TryGetHistoryAsync
        public async Task<IReadOnlyList<HandlingEventHistoryBase>> TryGetHistoryAsync(Action<IHandlingEventsFilterBuilder> tryBuildFilter, IQueryBuilderReporter reporter, CancellationToken cancellationToken)
        {
            var filterBuilder = new HandlingEventsFilterBuilderReference();
            tryBuildFilter(filterBuilder);

            try
            {
                var result = await TryGetHistoryAsync(context => context
                        .Where(CreateWhere(filterBuilder))
                        .ToArrayAsync(cancellationToken), reporter, cancellationToken);

                return result;
            }
            catch (Exception ex)
            {
                reporter.BuildQueryFailed(ex.Message);
                return new HandlingEventHistoryBase[0];
            }

            static Expression<Func<HandlingEventHistoryDTO, bool>> CreateWhere(HandlingEventsFilterBuilderReference builder)
            {
                var result = new Expression<Func<HandlingEventHistoryDTO, bool>>?[5];
                var startOptimizationIndex = builder.Optimize ? 0 : 4;

                if (builder.Start != null)
                {
                    result[0] = h => h.TimeStamp >= LocalDateTime.FromDateTime(builder.Start.Value);
                }
                if (builder.End != null)
                {
                    result[1] = h => h.TimeStamp <= LocalDateTime.FromDateTime(builder.End.Value);
                }
                if (builder.ServerId != null)
                {
                    result[2] = h => h.ServerId == builder.ServerId;
                }
                if (builder.Reference != null)
                {
                    result[3] = h => h.TimeStamp == LocalDateTime.FromDateTime(builder.Reference.TimeStamp) &&
                                  h.ServerId == builder.Reference.ServerId &&
                                  ((AnalyticsServerHandlingEventHistoryDTO)h).ChannelIndex == builder.Reference.ChannelIndex &&
                                  ((AnalyticsServerHandlingEventHistoryDTO)h).EventId == builder.Reference.EventId &&
                                  ((AnalyticsServerHandlingEventHistoryDTO)h).EventKind == builder.Reference.EventKind &&
                                  ((AnalyticsServerHandlingEventHistoryDTO)h).EventArgs == builder.Reference.EventArgs &&
                                  h.TriggerId == builder.Reference.TriggerId;
                }

                var nonNullExpressions = result.Skip(startOptimizationIndex).Where(e => e != null).Cast<Expression<Func<HandlingEventHistoryDTO, bool>>>().ToArray();
                var hasResult = false;
                var parameter = Expression.Parameter(typeof(HandlingEventHistoryDTO), "h");
                Expression body = Expression.Constant(true);

                foreach (var nonNullExpression in nonNullExpressions)
                {
                    hasResult = true;

                    body = Expression.AndAlso(body, Expression.Invoke(nonNullExpression, parameter));
                }

                return hasResult ? Expression.Lambda<Func<HandlingEventHistoryDTO, bool>>(body, parameter) :
                    h => true;
            }
        }
#endif

        public async Task<IReadOnlyList<HandlingEventHistoryBase>> TryGetInitialHistoryAsync(uint count, IRepositoryReporter reporter, CancellationToken cancellationToken)
            => await TryGetHistoryAsync(context => context
                .OrderByDescending(e => e.TimeStamp)
                .Take((int)count)
                .Reverse()
                .ToArrayAsync(cancellationToken), reporter, cancellationToken);

        void IEventsHandlingHistoryStorage.UpdateSettings(TimeSpan archiveDepth) => _eventsHandlingArchiveDepth = archiveDepth;

#if OUT_OF_BUILD // load the whole history into memory; the copies built are StorageImplementation/BaseImplementation/BaseImplementationStorage.Config.cs RemoveOutdated and RemoveByServer (set-based)
        async Task IEventsHandlingHistoryStorage.RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken)
        {
            var localNow = LocalDateTime.FromDateTime(now);

            await using var writeContext = GetContext();
            
            var eventsHandlingHistoryDtos = await writeContext.EventsHandlingHistory
                .Include(c => c.Actions)
                .ToArrayAsync(cancellationToken);

            var dtos = eventsHandlingHistoryDtos
                .Where(c => new TimeSpan(localNow.ToDateTimeUnspecified().Ticks - c.TimeStamp.ToDateTimeUnspecified().Ticks) >= _eventsHandlingArchiveDepth)
                .ToArray();

            writeContext.EventsHandlingHistoryActions.RemoveRange(dtos.SelectMany(c => c.Actions));
            writeContext.EventsHandlingHistory.RemoveRange(dtos);

            await writeContext.SaveChangesAsync(cancellationToken);
        }

        async Task IEventsHandlingHistoryStorage.RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
        {
            await using var writeContext = GetContext();

            var eventsHandlingHistoryDtos = await writeContext.EventsHandlingHistory
                .Include(c => c.Actions)
                .ToArrayAsync(cancellationToken);

            var dtos = eventsHandlingHistoryDtos
                .Where(c => c.ServerId == $"{serverId}")
                .ToArray();
            
            writeContext.EventsHandlingHistoryActions.RemoveRange(dtos.SelectMany(c => c.Actions));
            writeContext.EventsHandlingHistory.RemoveRange(dtos);

            await writeContext.SaveChangesAsync(cancellationToken);
        }
#endif

        private static bool CreateActionDTO(HandlingEventNotification notification, IRepositoryReporter reporter,
            [NotNullWhen(true)] out HistoryActionBaseDTO? dto)
        {
            var timeStamp = LocalDateTime.FromDateTime(notification.TimeStamp);

            switch (notification)
            {
                case EventMarkedAsFalse markedAsFalse:
                    dto = EventMarkedAsFalseActionDTO.Create(
                        notification.Id,
                        timeStamp,
                        markedAsFalse.Operator.Id,
                        markedAsFalse.OperatorComment);
                    return true;

                case EventMarkedAsDouble markedAsDouble:
                    dto = EventMarkedAsDoubleActionDTO.Create(
                        notification.Id,
                        timeStamp,
                        markedAsDouble.Operator.Id,
                        markedAsDouble.OperatorComment);
                    return true;

                case EventCaptured captured:
                    dto = EventCapturedActionDTO.Create(
                        notification.Id,
                        timeStamp,
                        captured.Operator.Id);
                    return true;

                case EventReleased released:
                    dto = EventReleasedActionDTO.Create(
                        notification.Id,
                        timeStamp,
                        released.Operator.Id,
                        released.OperatorComment);
                    return true;

                case EventProcessing processing:
                    dto = EventProcessingActionDTO.Create(
                        notification.Id,
                        timeStamp,
                        processing.Operator.Id,
                        processing.OperatorComment ?? "");
                    return true;

                case EventHandled handled:
                    dto = EventHandledActionDTO.Create(
                        notification.Id,
                        timeStamp,
                        handled.Operator.Id,
                        handled.OperatorComment);
                    return true;

                case EventReleasedBecauseOfExpired:
                    dto = EventReleasedBecauseOfExpiredActionDTO.Create(
                        notification.Id,
                        timeStamp);
                    return true;

                case EventEscalated _:
                    dto = EventEscalatedActionDTO.Create(
                        notification.Id,
                        timeStamp);
                    return true;

                case EventPushedOut _:
                    dto = null;
                    return false;
            }

            reporter.UnsupportedType(notification.GetType());
            dto = null;
            return false;
        }

        private static EventFullDescription CreateEventDescription(HandlingEventId eventId,
            DateTime now,
            AnalyticsEvent<AnalyticsServerId> @event,
            Trigger trigger, TimeSpan? escalateTime, string channelName)
        {
            var serverId = @event.ChannelId.ServerId;
            var sourceDescription = new SourceDescription(serverId, @event.ChannelId.Index, channelName);

            return new EventFullDescription(eventId, now, sourceDescription, @event.Id, @event.EventKind, @event.EventArgs,
                new TriggerIdentity(trigger.Id, trigger.Name), trigger.Severity, escalateTime, trigger.ToDoList?.Id);
        }

        #endregion

        #region IRolesRepository

        public event Action<RoleIdentity>? RoleRemoved;
        public event Action<RoleGraphEntry>? RoleRelationsChanged;
        public event Action<RoleDescription>? RolePropertiesChanged;
        public event Action<RoleLocalSecurity>? RoleLocalSecurityChanged;
        public event VideoServerPermissionsChangedHandler? VideoServerPermissionsChanged;
        public event AnalyticsServerPermissionsChangedHandler? AnalyticsServerPermissionsChanged;

        event Action? IRolesRepository.CacheUpdated
        {
            add
            {
            }
            remove
            {
            }
        }

        RolesRepositoryCapabilities IRolesRepository.Capabilities => RolesRepositoryCapabilities.UserCreating | RolesRepositoryCapabilities.UserModifying | RolesRepositoryCapabilities.UserSecurityModifying | RolesRepositoryCapabilities.ServerSecurityModifying;

#if OUT_OF_BUILD // broken (a RoleDTO initializer without the name argument; Convert(RoleDTO), OnRolePropertiesChanged exist nowhere); the copy built is TelreRex/TelreRex.Enterprise.Storage/BaseImplementationStorage.cs TryAddRoleAsync
        public async Task<RoleIdentity?> TryAddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken)
        {
            await using var writeContext = GetContext();

            var roleDto = new RoleDTO
            {
                Name = name
            };

            writeContext.Roles.Add(roleDto);

            await writeContext.SaveChangesAsync(cancellationToken);

            var result = Convert(roleDto);

            RoleRelationsChanged?.Invoke(new RoleGraphEntry(result, Array.Empty<RoleIdentity>(), Array.Empty<RoleIdentity>(), true));
            OnRolePropertiesChanged(result, reporter);

            return result;
        }
#endif
        #endregion
    }
}
