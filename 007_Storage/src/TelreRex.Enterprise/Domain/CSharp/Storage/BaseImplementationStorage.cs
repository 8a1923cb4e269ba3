using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage
{
#if OUT_OF_BUILD // alternate (another signature, no reporter); the copy built is Domain.Storage/Src/BaseImplementationStorage.cs GetRolesAsync
    #region Users

    public async Task<IReadOnlyList<RoleDescription>> GetRolesAsync(
        string? filter = null)
    {
        await using var context = GetContext();

        IQueryable<RoleDTO> rolesQuery = context.Roles.AsNoTracking().Include(r => r.ParentRoles);

        if (!string.IsNullOrEmpty(filter))
        {
            rolesQuery =
                rolesQuery.Where(r => EF.Functions.ILike(r.Name, string.Format("%{0}%", filter)));
        }

        var roles = rolesQuery.Select(r => r.ToRoleDescription()).ToList();

        return roles;
    }

    #endregion
#endif

    #region Channels reserving

    public async Task<IReadOnlyList<ReservingChannelDescription>> GetReservingChannelsDescriptionsAsync(
        VideoServerId videoServerId,
        IRepositoryReporter? reporter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        ReservingChannelDTO[]? channelReservingData = await context.ReservingChannels.AsNoTracking()
                                                                   .Include(r => r.ServerConfiguration)
                                                                   .Where(
                                                                        r => r.ServerConfiguration.InternalId ==
                                                                             videoServerId.ToString()
                                                                    )
                                                                   .ToArrayAsync(cancellationToken);

        var results = ConvertToDescriptions(channelReservingData, reporter);

        return results;
    }

    public async Task EndReservingRecordAsync(
        ChannelId<VideoServerId> reservedChannel,
        ChannelId<VideoServerId> backupChannel,
        DateTime ownTime,
        IChannelReservingReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        List<ReservationHistoryDTO> reservedChannels =
            await context.ReservationHistories
                         .Where(r => r.ReservedChannelDateTimeEnd == LocalDateTime.MaxIsoValue &&
                                     r.BackupChannelDateTimeEnd == LocalDateTime.MaxIsoValue &&
                                     r.BackupVideoServerInternalId == backupChannel.ServerId.ToString() &&
                                     r.BackupChannelIndex == backupChannel.Index
                    )
                         .ToListAsync(cancellationToken);
        switch (reservedChannels.Count)
        {
            case > 1:
                reporter.ManyReservingRecordsFoundError(reservedChannel);
                break;

            case 0:
                reporter.NoOneReservingRecordFoundError(reservedChannel);
                break;

            case 1:
            {
                ReservationHistoryDTO reservingChannel = reservedChannels[0];

                Period period = Period.Between(reservingChannel.OwnStartTime, LocalDateTime.FromDateTime(ownTime), PeriodUnits.AllTimeUnits);

                if (period.ToDuration() > Duration.Zero)
                {
                    reservingChannel.ReservedChannelDateTimeEnd =
                        reservingChannel.ReservedChannelDateTimeStart + period;
                    reservingChannel.BackupChannelDateTimeEnd =
                        reservingChannel.BackupChannelDateTimeStart + period;
                }
                else
                {
                    context.ReservationHistories.Remove(reservingChannel);
                }

                break;
            }
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    #endregion
}
