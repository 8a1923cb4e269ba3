/*
 * Reads the reservation history of one video server for selected channels within a time range.
 * Rows are loaded read-only from the database context and ordered by start time. They are then
 * passed with the server's current time to AmendEndByServerTime, and the result is converted to
 * domain records through Convert together with the reporter.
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

public abstract partial class BaseImplementationStorage : IStorage
{
    public async Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(
        VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes,
        TimeRange timeRange,
        DateTime serverCurrentTime,
        IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        // The range bounds become NodaTime LocalDateTime values so they compare directly with the
        // stored start and end columns in the query.
        var start = LocalDateTime.FromDateTime(timeRange.Start);
        var end = LocalDateTime.FromDateTime(timeRange.End);

        await using var context = GetContext();
        {
            // The four clauses match any record whose interval overlaps the inclusive range. For
            // example, with a range of 10:00–11:00 and a record of 09:00–12:00, the first two
            // clauses fail but the third passes. An empty channel list matches no rows.
            var historiesData = await context.ReservationHistories
                .AsNoTracking()
                .Where(
                    r => r.ReservedVideoServerInternalId == serverId.ToString()
                         &&
                         (
                             (
                                 r.ReservedChannelDateTimeStart >= start && r.ReservedChannelDateTimeStart <= end
                             ) ||
                             (
                                 r.ReservedChannelDateTimeEnd >= start && r.ReservedChannelDateTimeEnd <= end
                             ) ||
                             (
                                 start >= r.ReservedChannelDateTimeStart && start <= r.ReservedChannelDateTimeEnd
                             ) ||
                             (
                                 end >= r.ReservedChannelDateTimeStart && end <= r.ReservedChannelDateTimeEnd
                             )
                         )
                         && channelsIndexes.Contains(r.ReservedChannelIndex)
                )
                .OrderBy(
                    dto => dto.ReservedChannelDateTimeStart
                )
                .ToArrayAsync(cancellationToken);
        
            var historyData = AmendEndByServerTime(historiesData, serverCurrentTime);

            // Convert also receives the count of loaded rows, and ToList forces the whole result
            // before the context is disposed.
            return Convert(
                historyData,
                historiesData.Length,
                reporter
            ).ToList();
        }
    }
}
