/*
 * Reads channel reservation history around a given moment and deletes backup reservation records,
 * as one slice of a storage class split across files. ReadNearbyHistoryAsync merges three result
 * sets: rows covering the moment, plus the nearest earlier and nearest later row for each channel.
 * It then passes them through AmendEndByServerTime and Convert. Each method opens its own context
 * from GetContext and disposes it when it returns.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage :
    IStorage,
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
    public async Task<IReadOnlyList<ChannelReservingRecord>> ReadNearbyHistoryAsync(
        VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes,
        DateTime time,
        DateTime serverCurrentTime,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        // The time is converted to a NodaTime LocalDateTime so it can be compared with the
        // reservation date columns.
        LocalDateTime nTime = LocalDateTime.FromDateTime(time);
        await using DBContext context = GetContext();
        try {
            // Both bounds are inclusive, so a reservation that starts or ends exactly at the
            // moment counts as covering it.
            ReservationHistoryDTO[] dtos = await context.ReservationHistories
                                                        .AsNoTracking()
                                                        .Where(dto => dto.ReservedVideoServerInternalId == serverId.ToString()
                                                            && channelsIndexes.Contains(dto.ReservedChannelIndex)
                                                            && dto.ReservedChannelDateTimeStart <= nTime
                                                            && dto.ReservedChannelDateTimeEnd >= nTime
                                                        )
                                                        .OrderBy(dto => dto.ReservedChannelDateTimeStart)
                                                        .ToArrayAsync(cancellationToken);
            List<ReservationHistoryDTO> previousList = new();
            List<ReservationHistoryDTO> nextList = new();
            // Distinct keeps repeated indexes from producing duplicate neighbours; channels [3, 3,
            // 5] run two iterations and add at most four rows.
            foreach (uint channelIndex in channelsIndexes.Distinct()) {
                // Takes the latest-starting reservation that ended by the moment; one ending
                // exactly at it also matched the covering query above.
                previousList.AddRange(await context.ReservationHistories
                                                   .AsNoTracking()
                                                   .Where(dto => dto.ReservedVideoServerInternalId == serverId.ToString()
                                                       && dto.ReservedChannelIndex == channelIndex
                                                       && dto.ReservedChannelDateTimeEnd <= nTime
                                                   )
                                                   .OrderByDescending(dto => dto.ReservedChannelDateTimeStart)
                                                   .Take(1)
                                                   .ToArrayAsync(cancellationToken));

                // Takes the earliest reservation starting at or after the moment.
                nextList.AddRange(await context.ReservationHistories
                                               .AsNoTracking()
                                               .Where(dto => dto.ReservedVideoServerInternalId == serverId.ToString()
                                                   && dto.ReservedChannelIndex == channelIndex
                                                   && dto.ReservedChannelDateTimeStart >= nTime
                                               )
                                               .OrderBy(dto => dto.ReservedChannelDateTimeStart)
                                               .Take(1)
                                               .ToArrayAsync(cancellationToken));
            }
            ReservationHistoryDTO[] previous = previousList.ToArray();
            ReservationHistoryDTO[] next = nextList.ToArray();

            // Rows are concatenated as previous, covering, then next, and this order reaches
            // AmendEndByServerTime together with the server's current time.
            IEnumerable<ReservationHistoryDTO> enumerable = AmendEndByServerTime(previous.Concat(dtos).Concat(next), serverCurrentTime);

            // The summed lengths give the exact number of rows in the sequence, e.g. 2 previous +
            // 3 covering + 2 next = 7.
            return Convert(enumerable, previous.Length + next.Length + dtos.Length, reporter).ToList();
        } catch (Exception exception) {
            throw;
        }
    }

    public async Task RemoveBackupsAsync(VideoServerId serverId, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        await using DBContext context = GetContext();
        try {
            // ExecuteDeleteAsync runs one bulk delete in the database without loading rows,
            // matching the backup server id rather than the reserved one.
            await context.ReservationHistories
                         .AsNoTracking()
                         .Where(r => r.BackupVideoServerInternalId == serverId.ToString())
                         .ExecuteDeleteAsync(cancellationToken);
        } catch (Exception exception) {
            throw;
        }
    }
}
