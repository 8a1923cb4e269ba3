/*
 * Keeps stored server and reserving-channel configuration in line with lists supplied by callers.
 * Each method opens its own context from GetContext, changes tracked entities, saves once and only
 * then raises its change event, so subscribers see stored state. Backup flags change only when no
 * requested server currently holds reserving channels; otherwise each conflict goes to the
 * reporter and nothing is saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage
{
public async Task UpdateBackupVideoServers(
        IReadOnlyList<VideoServerId> backupVideoServers,
        IChannelReservingConfigReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        var servers = await context.ServerConfigurations
            .Include(r => r.ReservingChannels)
            .ToArrayAsync(cancellationToken);

        var backupVideoServersIds = backupVideoServers
            .Select(r => r.ToString());

        // Matching compares each entity's stored InternalId string with the ToString form of each
        // requested id.
        var needSetAsBackup = servers
            .Where(r => backupVideoServersIds.Contains(r.InternalId))
            .ToArray();

        var activeServers = needSetAsBackup
            .Where(r => r.ReservingChannels.Count > 0);

        var activeServersArray = activeServers.ToArray();

        // Any requested server that still owns reserving channels blocks the whole update. For
        // example, requesting A and B where B has two channels reports B, leaves every IsBackup
        // flag untouched and raises no event.
        if (activeServersArray.Length > 0)
        {
            foreach (var server in activeServersArray)
            {
                // A stored id that does not parse is left out of the report but still blocks the
                // update.
                if (!VideoServerId.TryCreate(server.InternalId, out var videoServerId))
                {
                    continue;
                }

                reporter.VideoServerIsReserving(videoServerId, server.LastKnowTitle);
            }
            
            return;
        }
        
        var currentBackupServers = servers
            .Where(r => r.IsBackup)
            .ToArray();
        
        // Both sets come from the same loaded array, so Except compares the same entity instances,
        // and servers that stay backup are not touched.
        foreach (var server in currentBackupServers
                     .Except(needSetAsBackup))
        {
            server.IsBackup = false;
        }

        foreach (var server in needSetAsBackup
                     .Except(currentBackupServers))
        {
            server.IsBackup = true;
        }

        await context.SaveChangesAsync(cancellationToken);
        
        BackupServersChanged?.Invoke(backupVideoServers);
    }
    
    public async Task UpdateReservingChannelsDescriptionsAsync(
        IReadOnlyList<ReservingChannelDescription> reservingChannelsDescriptions,
        IServersOperationReporter<VideoServerId> reporter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        // Every existing reserving channel is queued for deletion, and the single save below
        // applies deletions and inserts together.
        context.ReservingChannels.RemoveRange(context.ReservingChannels.ToArray());

        var groups = reservingChannelsDescriptions.GroupBy(r => r.Channel.ServerId);

        foreach (var group in groups)
        {
            var serverConfigurationDto = await context.ServerConfigurations.FirstOrDefaultAsync(
                r => r.InternalId == group.Key.ToString(), cancellationToken);

            // An unknown server is reported once, and its channels are dropped rather than stored.
            if (serverConfigurationDto == null)
            {
                reporter.ServerNotFound(group.Key);
                continue;
            }

            foreach (var reservingChannel in group)
            {
                var reservingChannelDto = new ReservingChannelDTO(
                    reservingChannel.Channel.Index,
                    reservingChannel.Priority);

                reservingChannelDto.ServerConfiguration = serverConfigurationDto;
                await context.ReservingChannels.AddAsync(reservingChannelDto, cancellationToken);
            }
        }

        await context.SaveChangesAsync(cancellationToken);

        // Re-reading without tracking, with each channel's server included, gives the event only
        // the rows actually saved.
        var reading = await context.ReservingChannels
            .AsNoTracking()
            .Include(r => r.ServerConfiguration)
            .ToArrayAsync(cancellationToken);
        
        var channels = ConvertToChannels(reading, reporter);
        
        ReservingChannelsChanged?.Invoke(channels);
    }
}
