using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using NodaTime;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage,
    IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository,
    IUsersRepository, IRolesRepository,
    IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage,
    IUserActionsRepository, IUserActionsWriter,
    IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter
{
    public async Task<bool> TryRemoveServerConfigurationAsync(
        VideoServerId serverId, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken = default)
    {
        await using DBContext context = GetContext();

        ServerConfigurationDTO? dto = await context.ServerConfigurations
            .Include(r => r.ReservingChannels)
            .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(),
                cancellationToken);

        if (dto is null)
        {
            reporter.ServerNotFound();

            return false;
        }

        context.ServerConfigurations.Remove(dto);

        await context.SaveChangesAsync(cancellationToken);

        VideoServerRemoved?.Invoke(serverId);

        if (dto.ReservingChannels.Count > 0)
        {
            var channelDTOs = await context.ReservingChannels
                .AsNoTracking()
                .Include(r => r.ServerConfiguration)
                .ToListAsync(cancellationToken);

            IReadOnlyList<ChannelId<VideoServerId>> channels =
                ConvertToChannels(channelDTOs, reporter);

            ReservingChannelsChanged?.Invoke(channels);
        }

        return true;
    }

#if OUT_OF_BUILD // RemoveAnalyticsServerAsync and GetAnalyticsServersPermissionAsync: alternates of members of interfaces that lack them (the copies built are Storage/BaseImplementationStorage.cs TryRemoveServerConfigurationAsync (analytics) and backend/TelreRex.Enterprise/Storage/BaseImplementationStorage.cs TryGetServerPermissionsAsync (analytics)); RemoveConfigGroupAsync: alien (context.ConfigGroups, AnalyticsSources)
    async Task<bool> IAnalyticsServersConfigurationRepository.RemoveAnalyticsServerAsync(
        AnalyticsServerId serverId, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken = default)
    {
        await using DBContext context = GetContext();

        AnalyticsServerConfigurationDTO? dto = await context
            .AnalyticsServerConfigurations
            .FirstOrDefaultAsync(
                r => r.InternalId == serverId.ToString(),
                cancellationToken);

        if (dto is null)
        {
            reporter.ServerNotFound();

            return false;
        }

        context.AnalyticsServerConfigurations.Remove(dto);

        await context.SaveChangesAsync(cancellationToken);

        AnalyticsServerRemoved?.Invoke(serverId);

        return true;
    }

    async Task<Domain.Shared.AnalyticsServerPermissions?>
        IUsersRepository.GetAnalyticsServersPermissionAsync(
            RoleId roleId, AnalyticsServerId serverId,
            IServerPermissionsOperationReporter<AnalyticsServerId> reporter)
    {
        await using DBContext context = GetContext();

        RoleDTO? role = context.Roles
            .AsNoTracking()
            .Include(r => r.AnalyticsServerPermissions)
            .FirstOrDefault(r => r.Id == roleId.InternalId);

        if (role is null)
        {
            reporter.RoleNotFound(roleId);

            return null;
        }

        AnalyticsServerPermissionDTO? permission = role.AnalyticsServerPermissions
            .FirstOrDefault(r => r.InternalId == serverId.ToString());

        if (permission is null)
        {
            reporter.ServerNotFound();

            return null;
        }

        return permission.AnalyticsServerPermissions;
    }

    async Task<bool> IEventsHandlingConfigStorage.RemoveConfigGroupAsync(
        Domain.Shared.EventsHandling.ConfigGroupId groupId,
        IConfigGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        try
        {
            await using DBContext context = GetContext();

            EventsHandlingConfigGroupDTO? configGroup =
                await context.ConfigGroups
                    .Include(r => r.ToDoLists)
                    .Include(r => r.AnalyticsSources)
                    .Include(r => r.VideoTrackers)
                    .Include(r => r.UserActions)
                    .FirstOrDefaultAsync(r => r.Id == groupId.InternalId,
                        cancellationToken);

            if (configGroup is null)
            {
                reporter.ConfigGroupNotFound();

                return false;
            }

            List<Guid> serverIds = configGroup.AnalyticsSources
                .Select(r => r.AnalyticsServerId!.Value).ToList();

            context.ConfigGroups.Remove(configGroup);

            int amount = await context.SaveChangesAsync(cancellationToken);

            if (amount <= 0)
            {
                reporter.SaveChangesHasNoResult();

                return false;
            }

            ConfigGroupRemoved?.Invoke(groupId);

            Task analyticsRemoveTask = IncreaseAnalyticsWorkingStateAsync(
                serverIds, false, reporter, cancellationToken);

            return analyticsRemoveTask.Wait(Timeout, cancellationToken);
        }
        catch (Exception e)
        {
            reporter.Exception(e);

            return false;
        }
    }
#endif
}
