using System.Diagnostics.CodeAnalysis;

using Microsoft.EntityFrameworkCore;

using NodaTime;

using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage
{
#if OUT_OF_BUILD // written against a days configuration and a DaysOfChannelHistory shape that exist nowhere (ConfigurationId, VideoServerDaysConfigurations); the copy built is Sources/Storage/TelreRex.Enterprise.Storage.InMemory/Storage.cs ReadDaysHistoryAsync
    public async Task<IReadOnlyList<DaysOfChannelHistory>> ReadDaysHistoryAsync(VideoServerId serverId,
        IReadOnlyList<uint> channelsIndexes, DateTime serverCurrentTime, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        var histories = new List<DaysOfChannelHistory>();

        await using var readContext = GetContext();

        foreach (var channelIndex in channelsIndexes.Distinct())
        {
            var record = await readContext.ReservationHistories.AsNoTracking()
                .Where(dto => dto.BackupVideoServerInternalId == serverId.ToString() &&
                    dto.BackupChannelIndex == channelIndex)
                .FirstOrDefaultAsync(cancellationToken);

            if (record is null)
            {
                continue;
            }

            var (actionsTime, loadTime) = await ReadDayHistoryAsync(readContext, record, cancellationToken);

            if (actionsTime is null || loadTime is null)
                continue;

            histories.Add(new DaysOfChannelHistory(channelIndex, IsMaxValue(record.BackupChannelDateTimeEnd)
                ? serverCurrentTime
                : record.BackupChannelDateTimeEnd.ToDateTimeUnspecified(),
                actionsTime,
                loadTime));
        }

        return histories;

        async Task<(TimeSpan? actionsTime, TimeSpan? loadTime)> ReadDayHistoryAsync(
            DBContext readContext, ReservationHistoryDTO record, CancellationToken cancellationToken)
        {
            var configId = await readContext.ServerConfigurations.AsNoTracking()
                .Where(dto => dto.InternalId == record.ReservedVideoServerInternalId)
                .Select(dto => dto.ConfigurationId)
                .FirstOrDefaultAsync(cancellationToken);

            if (configId == Guid.Empty)
            {
                return (null, null);
            }

            var dayConfig = (await readContext.VideoServerDaysConfigurations.AsNoTracking()
                .Where(dto => dto.Configuration.ConfigurationId == configId)
                .ToArrayAsync(cancellationToken))
                .FirstOrDefault(dto => dto.DayOfWeek == (byte)record.BackupChannelDateTimeStart.DayOfWeek);

            return dayConfig is null
                ? (TimeSpan.Zero, TimeSpan.Zero)
                : (TimeSpan.FromMilliseconds(dayConfig.ActionsTime), TimeSpan.FromMilliseconds(dayConfig.LoadTime));
        }
    }
#endif

    internal static bool IsMaxValue(DateTime value) => DateTime.MaxValue - value < DateTimeSavingInaccuracy;

    private static bool IsMaxValue(LocalDateTime value) => value == LocalDateTime.MaxIsoValue;

    public async Task StartReservingRecordAsync(ChannelId<VideoServerId> reservedChannel,
        ChannelId<VideoServerId> backupChannel, DateTime reservedServerTime, DateTime backupServerTime,
        DateTime ownTime, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        await using var writeContext = GetContext();

        var record = new ReservationHistoryDTO(reservedChannel.ServerId.ToString(), reservedChannel.Index,
            LocalDateTime.FromDateTime(reservedServerTime), LocalDateTime.MaxIsoValue,
            backupChannel.ServerId.ToString(), backupChannel.Index,
            LocalDateTime.FromDateTime(backupServerTime), LocalDateTime.MaxIsoValue,
            LocalDateTime.FromDateTime(ownTime));

        writeContext.ReservationHistories.Add(record);
        await writeContext.SaveChangesAsync(cancellationToken);
    }

#if OUT_OF_BUILD // slip (orders by a random Guid, leaves the backup end open); the copy built is TelreRex.Enterprise/Domain/CSharp/Storage/BaseImplementationStorage.cs EndReservingRecordAsync
    public async Task EndReservingRecordAsync(ChannelId<VideoServerId> reservedChannel,
        ChannelId<VideoServerId> backupChannel, DateTime ownTime, IChannelReservingReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var writeContext = GetContext();

        var reservedVideoServerInternalId = reservedChannel.ServerId.ToString();
        var backupVideoServerInternalId = backupChannel.ServerId.ToString();
        var ownTimeLocal = LocalDateTime.FromDateTime(ownTime);
        var isNotCompleteList = await writeContext.ReservationHistories
            .Where(dto => dto.ReservedVideoServerInternalId == reservedVideoServerInternalId &&
                dto.ReservedChannelIndex == reservedChannel.Index &&
                dto.BackupVideoServerInternalId == backupVideoServerInternalId &&
                dto.BackupChannelIndex == backupChannel.Index &&
                dto.OwnStartTime <= ownTimeLocal)
            .OrderByDescending(dto => dto.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (isNotCompleteList is null)
        {
            reporter.NotCompleteReservationsListNotFound(reservedChannel, backupChannel);
            return;
        }

        isNotCompleteList.ReservedChannelDateTimeEnd = LocalDateTime.FromDateTime(ownTime);
        isNotCompleteList.BackupChannelDateTimeEnd = LocalDateTime.MaxIsoValue;

        await writeContext.SaveChangesAsync(cancellationToken);
        reporter.NotCompleteListUpdated(isNotCompleteList.Id);
    }
#endif

#if OUT_OF_BUILD // written against a schema that does not exist (ReservingConfigGroups, stored procedure trimreservehistory); the copy built is Storage/BaseImplementation.Storage.cs TrimAsync
    public async Task TrimAsync(VideoServerId serverId, DateTime trimTime, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        await using var writeContext = GetContext();

        var channelsReservingConfigId = await writeContext.ReservingConfigGroups.AsNoTracking()
            .Where(dto => dto.Discriminator == nameof(ChannelsReservingConfigGroupDTO))
            .Select(dto => dto.Id)
            .FirstOrDefaultAsync(cancellationToken);
        
        await writeContext.Database.ExecuteSqlAsync(
            $"CALL trimreservehistory({channelsReservingConfigId}, {serverId.ToString()}, {LocalDateTime.FromDateTime(trimTime)})",
            cancellationToken);
    }
#endif

#if OUT_OF_BUILD // slip (takes the removed backup server for a reserved one and deletes backup servers' configurations); the copy built is Enterprise/Storage/BaseImplementationStorage.cs RemoveBackupsAsync
    public async Task RemoveBackupsAsync(VideoServerId serverId, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        await using var writeContext = GetContext();

        var internalId = serverId.ToString();
        await writeContext.ServerConfigurations.Where(dto => dto.IsBackup &&
                !writeContext.ReservationHistories.Any(rd => rd.ReservedVideoServerInternalId == internalId &&
                    rd.BackupVideoServerInternalId == dto.InternalId))
            .ExecuteDeleteAsync(cancellationToken);
    }
#endif


    public event Action? ConfigGroupRolesChanged;

    public event Action? ConfigGroupTriggersChanged;

    public async Task<IReadOnlyList<VideoServerIdentity>> GetBackupVideoServersAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var dtos = await readContext.ServerConfigurations.AsNoTracking()
            .Where(r => r.IsBackup)
            .ToArrayAsync(cancellationToken);
        return ConvertToServersIdentities(dtos, reporter);
    }

    public async Task<IReadOnlyList<VideoServerIdentity>> GetReservableVideoServersAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var dtos = await readContext.ServerConfigurations.AsNoTracking()
            .Where(r => !r.IsBackup)
            .ToArrayAsync(cancellationToken);
        return ConvertToServersIdentities(dtos, reporter);
    }

    public async Task<IReadOnlyList<VideoServerIdentity>> GetBackupableVideoServersAsync(
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var dtos = await readContext.ServerConfigurations.AsNoTracking()
            .Include(r => r.ReservingChannels)
            .Where(r => !r.IsBackup && r.ReservingChannels.Count == 0)
            .ToArrayAsync(cancellationToken);
        return ConvertToServersIdentities(dtos, reporter);
    }

    public async Task<Config> TryGetEventsHandlingConfigAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        return await ReadConfigInternalAsync(readContext, reporter, cancellationToken);
    }

#if OUT_OF_BUILD // broken (a ServerConfigurationDTO constructor and reporter members that exist nowhere; deletes whole server rows); the copy built is Storage/SourceCode/Impl/BaseImplementationStorage.cs UpdateBackupVideoServers
    public async Task UpdateBackupVideoServers(IReadOnlyList<VideoServerId> backupVideoServers,
        IChannelReservingConfigReporter reporter, CancellationToken cancellationToken)
    {
        await using var writeContext = GetContext();

        var backupVideoServersIds = backupVideoServers.ToList();

        var dtos = await writeContext.ServerConfigurations
            .Where(r => r.IsBackup)
            .ToArrayAsync(cancellationToken);

        foreach (var dto in dtos)
        {
            if (VideoServerId.TryCreate(dto.InternalId, out var videoServerId) == false)
            {
                reporter.DatabaseIntegrityViolated($"'{dto.InternalId}' is not a valid VideoServerId string");
                continue;
            }

            var index = backupVideoServersIds.IndexOf(videoServerId);
            if (index != -1)
            {
                backupVideoServersIds.RemoveAt(index);
                continue;
            }

            writeContext.ServerConfigurations.Remove(dto);
            reporter.BackupVideoServerRemoved(videoServerId);
        }

        foreach (var id in backupVideoServersIds)
        {
            writeContext.ServerConfigurations.Add(new(id.ToString(), string.Empty, true));
            reporter.BackupVideoServerAdded(id);
        }

        await writeContext.SaveChangesAsync(cancellationToken);
    }
#endif

    private static async Task<Config> ReadConfigInternalAsync(DBContext readContext, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        var groupsDtos = await readContext.EventsHandlingConfigGroups.AsNoTracking()
            .AsSplitQuery()
            .Include(g => g.Roles)
            .Include(g => g.Triggers)
                .ThenInclude(t => t.Channels)
            .ToArrayAsync(cancellationToken);

        var toDoLists = await GetToDoListsNamesInternal(readContext, cancellationToken);

        return new(groupsDtos.Select(dto => Convert(dto, toDoLists, reporter)).ToList());
    }

    private static IReadOnlyList<ReservingChannelDescription> ConvertToDescriptions(IReadOnlyList<ReservingChannelDTO> dtos,
        IRepositoryReporter reporter)
    {
        var list = new List<ReservingChannelDescription>(dtos.Count);
        foreach (var reservingChannelDto in dtos)
        {
            if (VideoServerId.TryCreate(reservingChannelDto.ServerConfiguration.InternalId,
                    out var videoServerId))
            {
                list.Add(new(new(videoServerId, reservingChannelDto.Index), reservingChannelDto.Priority));
                continue;
            }

            reporter.DatabaseIntegrityViolated(
                $"'{reservingChannelDto.ServerConfiguration.InternalId}' isn't VideoServerId");
        }

        return list;
    }

    private static IReadOnlyList<ChannelId<VideoServerId>> ConvertToChannels(IReadOnlyList<ReservingChannelDTO> dtos,
        IRepositoryReporter reporter)
    {
        var list = new List<ChannelId<VideoServerId>>(dtos.Count);
        foreach (var reservingChannelDto in dtos)
        {
            if (VideoServerId.TryCreate(reservingChannelDto.ServerConfiguration.InternalId,
                    out var videoServerId))
            {
                list.Add(new(videoServerId, reservingChannelDto.Index));
                continue;
            }

            reporter.DatabaseIntegrityViolated(
                $"'{reservingChannelDto.ServerConfiguration.InternalId}' isn't VideoServerId");
        }

        return list;
    }

    private static IReadOnlyList<ChannelReservingRecord> Convert(IEnumerable<ReservationHistoryDTO> dtos,
        int predictedCount, IRepositoryReporter reporter)
    {
        var list = new List<ChannelReservingRecord>(predictedCount);
        foreach (var reservationHistoryDTO in dtos)
        {
            if (VideoServerId.TryCreate(reservationHistoryDTO.ReservedVideoServerInternalId,
                    out var reservedVideoServerId) == false)
            {
                reporter.DatabaseIntegrityViolated(
                    $"'{reservationHistoryDTO.ReservedVideoServerInternalId}' isn't VideoServerId");
                continue;
            }

            if (VideoServerId.TryCreate(reservationHistoryDTO.BackupVideoServerInternalId,
                    out var backupVideoServerId) == false)
            {
                reporter.DatabaseIntegrityViolated(
                    $"'{reservationHistoryDTO.BackupVideoServerInternalId}' isn't VideoServerId");
                continue;
            }

            list.Add(new(new(reservedVideoServerId, reservationHistoryDTO.ReservedChannelIndex),
                new(backupVideoServerId, reservationHistoryDTO.BackupChannelIndex),
                new(reservationHistoryDTO.ReservedChannelDateTimeStart.ToDateTimeUnspecified(),
                    reservationHistoryDTO.ReservedChannelDateTimeEnd.ToDateTimeUnspecified()),
                new(reservationHistoryDTO.BackupChannelDateTimeStart.ToDateTimeUnspecified(),
                    reservationHistoryDTO.BackupChannelDateTimeEnd.ToDateTimeUnspecified())));
        }

        return list;
    }

    private static IReadOnlyList<VideoServerIdentity> ConvertToServersIdentities(
        IReadOnlyList<ServerConfigurationDTO> dtos, IRepositoryReporter reporter)
    {
        var filteredEntities = new List<VideoServerIdentity>(dtos.Count);
        foreach (var serverConfigurationDto in dtos)
        {
            if (VideoServerId.TryCreate(serverConfigurationDto.InternalId, out var videoServerId))
            {
                filteredEntities.Add(new(videoServerId, serverConfigurationDto.LastKnowTitle));

                continue;
            }

            reporter.DatabaseIntegrityViolated($"'{serverConfigurationDto.InternalId}' isn't VideoServerId");
        }

        return filteredEntities;
    }

    private static IReadOnlyList<ChannelReplacement> Convert(IReadOnlyList<ChannelReplacementDTO> dtos,
        IRepositoryReporter reporter)
    {
        var list = new List<ChannelReplacement>(dtos.Count);
        foreach (var channelReplacementDto in dtos)
        {
            if (TryConvert(channelReplacementDto, reporter, out var channelReplacement))
            {
                list.Add(channelReplacement);
            }
        }

        return list;
    }

    private static bool TryConvert(ChannelReplacementDTO dto, IRepositoryReporter reporter,
        [NotNullWhen(true)] out ChannelReplacement? replacement)
    {
        if (VideoServerId.TryCreate(dto.ReservedVideoServerInternalId, out var reservedVideoServerId) == false)
        {
            reporter.DatabaseIntegrityViolated($"'{dto.ReservedVideoServerInternalId}' isn't VideoServerId");

            replacement = null;

            return false;
        }

        if (VideoServerId.TryCreate(dto.BackupVideoServerInternalId, out var backupVideoServerId) == false)
        {
            reporter.DatabaseIntegrityViolated($"'{dto.BackupVideoServerInternalId}' isn't VideoServerId");

            replacement = null;

            return false;
        }

        replacement = new(new(reservedVideoServerId, dto.ReservedChannelIndex),
            new(backupVideoServerId, dto.BackupChannelIndex),
            dto.OwnStartTime.ToDateTimeUnspecified());

        return true;
    }

    private static IEnumerable<ReservationHistoryDTO> AmendEndByServerTime(
        IEnumerable<ReservationHistoryDTO> history, DateTime reservedServerTime)
    {
        var reservedChannelDateTimeEnd = LocalDateTime.FromDateTime(reservedServerTime);
        foreach (var reservationHistoryDTO in history)
        {
            if (IsMaxValue(reservationHistoryDTO.BackupChannelDateTimeEnd) == false)
            {
                yield return reservationHistoryDTO;
                continue;
            }

            var lenOfBackupProcess = reservationHistoryDTO.BackupChannelDateTimeStart -
                reservationHistoryDTO.ReservedChannelDateTimeStart;

            reservationHistoryDTO.BackupChannelDateTimeEnd = reservedChannelDateTimeEnd + lenOfBackupProcess;
            reservationHistoryDTO.ReservedChannelDateTimeEnd = reservedChannelDateTimeEnd;
            yield return reservationHistoryDTO;
        }
    }

#if OUT_OF_BUILD // broken (passes a string where ConfigGroupIdentity takes a ConfigGroupId); the copy built is TelreRex.Server.Storage/BaseImplementationStorage.cs TryGetGroupsNamesAsync
    public async Task<IReadOnlyList<ConfigGroupIdentity>?> TryGetGroupsNamesAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var configIdentities = await readContext.EventsHandlingConfigGroups.AsNoTracking()
            .Select(group => new { group.Id, group.Name })
            .ToArrayAsync();

        return configIdentities.Select(dto => new ConfigGroupIdentity(dto.Id.ToString(), dto.Name)).ToArray();
    }
#endif
}
