using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage,
    IVideoServersConfigurationRepository,
    IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>,
    IAnalyticsServersConfigurationRepository,
    IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>,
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
#if OUT_OF_BUILD // alternate (no emptiness check; TrySave and GroupNotFound exist nowhere); the copy built is TelreRex.Enterprise.Storage/BaseImplementationStorage.Users.cs TryDeleteUserGroupAsync
    public async Task<bool> Delete(UserGroupId groupId, CancellationToken cancellationToken, 
        IDeleteUserGroupReporter reporter)
    {
        await using var db = GetContext();
        var dto = await db.Groups
            .Where(g => g.Id == groupId.InternalId)
            .FirstOrDefaultAsync(cancellationToken);
        if (dto == null)
        {
            reporter.GroupNotFound(groupId);
            return false;
        }

        db.Groups.Remove(dto);
        var result = await db.TrySave(cancellationToken, reporter);
        return result;
    }
#endif

	public async Task<HandlingEventHistoryBase?> TryGetEvent(HandlingEventId eventId,
		IEventsHandlingHistoryReporter reporter, CancellationToken cancellationToken)
	{
		await using var db = GetContext();
		var dto = await db.EventsHandlingHistory
			.AsNoTracking()
			.Include(h => h.Actions
				.OrderBy(a => a.TimeStamp))
			.Where(h => h.Id == eventId.InternalId)
			.FirstOrDefaultAsync(cancellationToken);

		if (dto == null)
		{
			reporter.EventNotFound(eventId);
			return null;
		}

		var trigger = await db.EventsHandlingTriggers
			.AsNoTracking()
			.Where(t => t.Id == dto.TriggerId)
			.Select(t => new { t.Id, t.Name })
			.FirstOrDefaultAsync(cancellationToken);
		var triggers = trigger != null
			? new[] { new TriggerIdentity(new TriggerId(trigger.Id), trigger.Name) }
			: Array.Empty<TriggerIdentity>();

		return TryConvert(dto, triggers, reporter, out var @event)
			? @event
			: null;
	}

#if OUT_OF_BUILD // alternate; the copy built is backend/TelreRex.Enterprise.Storage/BaseImplementationStorage.cs TryGetAllTriggersAsync
	public async Task<IReadOnlyList<TriggerIdentity>> GetTriggersIdentity(CancellationToken cancellationToken)
	{
		await using var db = GetContext();
		var triggers = await db.EventsHandlingTriggers
			.AsNoTracking()
			.Select(dto => new { dto.Id, dto.Name })
			.ToArrayAsync(cancellationToken);
		var result = triggers
			.Select(dto => new TriggerIdentity(new TriggerId(dto.Id), dto.Name))
			.ToList();

		return result;
	}
#endif

	public async Task<IReadOnlyList<ConfigGroupIdentity>> TryGetGroupsNamesAsync(IRepositoryReporter reporter,
		CancellationToken cancellationToken)
	{
		await using var db = GetContext();
		var groups = db.EventsHandlingConfigGroups
			.Select(dto => new { dto.Id, dto.Name })
			.ToArray();
		var result = groups
			.Select(dto => new ConfigGroupIdentity(new ConfigGroupId(dto.Id), dto.Name))
			.ToList();

		return result;
	}
}
