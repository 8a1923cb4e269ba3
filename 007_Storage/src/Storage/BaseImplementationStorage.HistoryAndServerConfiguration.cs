using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;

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
    public async Task<IReadOnlyList<HandlingEventHistoryBase>?> TryGetHistoryAsync(
        Action<IHandlingEventsFilterBuilder> tryBuildFilter,
        IQueryBuilderReporter reporter,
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
            .Select(u => TryConvert(u, triggers, reporter, out var history) ? history : null)
            .Where(item => item != null)
            .Cast<HandlingEventHistoryBase>()
            .ToList();
    }

    public async Task<VideoServerConfiguration?> TryGetServerConfigurationAsync(VideoServerId serverId, IServerConfigurationReporter reporter, 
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
    
#if OUT_OF_BUILD // alternate; the copy built is Storage/BaseImplementationStorage.cs TryGetServerConfigurationAsync (analytics)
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
#endif
}
