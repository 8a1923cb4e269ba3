using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.ChannelsReserving.Config;
using TelreRex.Enterprise.Domain.ChannelsReserving.History;
using TelreRex.Enterprise.Domain.ChannelsReserving.State;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using Domain_ = TelreRex.Enterprise.Domain;
using DomainShared_ = TelreRex.Enterprise.Domain.Shared;
using Entities = TelreRex.Enterprise.Storage.Entities;
using Entities_BaseDTO_ = TelreRex.Enterprise.Storage.Entities.ServerConfigurationBaseDTO;
using Entities_ProtectionKeyDTO_ = TelreRex.Enterprise.Storage.Entities.ProtectionKeyDTO;
using File = TelreRex.Enterprise.Domain.Servers.Config.File;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage :
    IStorage,
    IVideoServersConfigurationRepository,
    IAnalyticsServersConfigurationRepository,
    IUsersRepository, IRolesRepository,
    IChannelsReservingConfigStorage,
    IChannelsReservingStateStorage,
    IChannelsReservingHistoryStorage,
    IUserActionsRepository, IUserActionsWriter,
    IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter
{
    private async Task<IReadOnlyList<HandlingEventHistoryBase>?> ApplyHandlingFilterInternal(
        IQueryBuilderReporter reporter,
        Action<IHandlingEventsFilterBuilder> tryBuildFilter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        var query = context.EventsHandlingHistory.AsNoTracking()
            .Include(r => r.Actions.OrderBy(a => a.TimeStamp));
        
        var filterBuilder = new HandlingEventsFilterBuilder(query, reporter);
        
        tryBuildFilter(filterBuilder);

        if (filterBuilder.HasError)
        {
            return null;
        }
        
        var triggers = await context.EventsHandlingTriggers.AsNoTracking()
            .Select(t => new { Id = t.Id, Name = t.Name })
            .Select(t => new TriggerIdentity(new TriggerId(t.Id), t.Name))
            .ToListAsync(cancellationToken);
        
        var uts = await filterBuilder.Request
            .OrderBy(dto => dto.TimeStamp)
            .Take(1000)
            .ToListAsync(cancellationToken);

        return uts
            .Select(u => u.ConvertToHandlingEvent(triggers, reporter))
            .Where(item => item != null)
            .Cast<HandlingEventHistoryBase>()
            .ToList();
    }

    private async Task<VideoServerConfiguration?> GetServerConfigurationInternal(VideoServerId serverId, IServerConfigurationReporter reporter, 
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        
        var dto = await context.ServerConfigurations
            .FirstOrDefaultAsync(
                r => r.InternalId == serverId.ToString(),
                cancellationToken);

        if (dto == null)
        {
            reporter.ServerNotFound();
            return null;
        }

        return TryConvert(dto, serverId, reporter, out var result)
            ? result
            : null;
    }
    
    private async Task<AnalyticsServerConfiguration?> GetServerConfigurationInternal(AnalyticsServerId serverId, IServerConfigurationReporter reporter, 
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        
        var dto = await context.AnalyticsServerConfigurations
            .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

        if (dto == null)
        {
            reporter.ServerNotFound();
            return null;
        }

        return TryConvert(serverId, dto, reporter, out var result)
            ? result
            : null;
    }
}
