using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using NodaTime;
using AnalyticsServerConfigurationDTO = TelreRex.Enterprise.Storage.Entities
                                                            .AnalyticsServerConfigurationDTO;
using ChannelReplacement=TelreRex.Enterprise.Domain.ChannelsReserving.ChannelReplacement;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
    : IStorage
 ,  IVideoServersConfigurationRepository
 ,  IAnalyticsServersConfigurationRepository
 ,  IUsersRepository
 ,  IRolesRepository
 ,  IChannelsReservingConfigStorage
 ,  IChannelsReservingStateStorage
 ,  IChannelsReservingHistoryStorage
 ,  IUserActionsRepository
 ,  IUserActionsWriter
 ,  IEventsHandlingConfigStorage
 ,  IEventsHandlingHistoryStorage
 ,  IEventsHandlingHistoryWriter
{
    private const int HandlingEventsResponseMaxLength = 1000;
    private TimeSpan  _eventsHandlingArchiveDepth;
    private TimeSpan  _userActionsArchiveDepth;
    private const int UsersActionsResponseMaxLength   = 1000;

    #region IAnalyticsServersConfigurationRepository
    RepositoryCapabilities
        IServersConfigurationRepository<AnalyticsServerId,
                                        AnalyticsServerConfiguration,
                                        AnalyticsServerIdentity>.Capabilities { get; }
        = RepositoryCapabilities.Subscribe |
          RepositoryCapabilities.TryAdd    |
          RepositoryCapabilities.Editable;
    async Task<IReadOnlyList<AnalyticsServerIdentity>>
        IServersConfigurationRepository<AnalyticsServerId,
                                        AnalyticsServerConfiguration,
                                        AnalyticsServerIdentity>
           .GetAllAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        AnalyticsServerConfigurationDTO[] dtos;
        await using (var readContext = GetContext())
        {
            dtos = await readContext
                        .AnalyticsServerConfigurations
                        .ToArrayAsync(cancellationToken);
        }

        var identities = new List<AnalyticsServerIdentity>(dtos.Length);
        foreach (var dto in dtos)
        {
            if (TryConvertToAnalyticsServerIdentity(dto,
                                                    reporter,
                                                    out var identity))
            {
                identities.Add(identity);
            }

        }

        return identities;
    }

    #endregion

    #region IAnalyticsServersConfigurationRepositoryWriter
    private event Action<AnalyticsServerId,
                         AnalyticsServerConfiguration>?
        AnalyticsServerAdded;
    private event Action<AnalyticsServerId,
                         AnalyticsServerConfiguration,    // old
                         AnalyticsServerConfiguration>?   // new
        AnalyticsServerUpdated;

    private event Action<AnalyticsServerId>?
        AnalyticsServerRemoved;

    event Action<AnalyticsServerId,
                 AnalyticsServerConfiguration>
        IServersConfigurationRepository<AnalyticsServerId,
                                        AnalyticsServerConfiguration,
                                        AnalyticsServerIdentity>.ServerAdded
    {
        add    =>   AnalyticsServerAdded += value;
        remove =>   AnalyticsServerAdded -= value;
    }

    event Action<AnalyticsServerId,
                 AnalyticsServerConfiguration,
                 AnalyticsServerConfiguration>
        IServersConfigurationRepository<AnalyticsServerId,
                                        AnalyticsServerConfiguration,
                                        AnalyticsServerIdentity>.ServerUpdated
    {

        add    =>   AnalyticsServerUpdated += value;
        remove =>   AnalyticsServerUpdated -= value;
    }

    event Action<AnalyticsServerId>
        IServersConfigurationRepository<AnalyticsServerId,
                                        AnalyticsServerConfiguration,
                                        AnalyticsServerIdentity>.ServerRemoved
    {
        add    =>   AnalyticsServerRemoved += value;
        remove =>   AnalyticsServerRemoved -= value;
    }

    public async Task<bool>
        TryUpdateIdAsync(AnalyticsServerId        oldServerId,
                         AnalyticsServerId        newServerId,
                         IUpdateIdOnExistingConfigurationReporter
                                                  reporter,
                         CancellationToken        cancellationToken)
    {
        await using var writeContext = GetContext();
        var            dto =
            writeContext
               .AnalyticsServerConfigurations
               .SingleOrDefault(a => a.InternalId == oldServerId.ToString());
        if (dto is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        dto.InternalId = newServerId.ToString();

        return await SaveChangesAnd(CheckUniqueViolation,
                                    writeContext,
                                    reporter.ConfigurationAlreadyExist,
                                    cancellationToken);
    }

#if OUT_OF_BUILD // alternates using another Guardant API; the copies built are TelreRex.Enterprise.Storage/Storages/BaseImplementationStorage.cs TryUpdatePasswordAsync (analytics) and TelreRex.Enterprise.Storage/BaseImplementationStorage.Updates.cs TryUpdateUriAsync
    public async Task<bool>
        TryUpdatePasswordAsync(AnalyticsServerId serverId,
                               string            password,
                               IServerConfigurationReporter
                                                 reporter,
                               CancellationToken cancellationToken)
    {
        await using var writeContext = GetContext();
        var dto = writeContext
                 .AnalyticsServerConfigurations
                 .SingleOrDefault(a => a.InternalId == serverId.ToString());
        if (dto is null)
        {
            reporter.ServerIdNotFound(serverId);
            return false;
        }

        Encription newPasswordEncription = GuardantService.GetEncryptedString(password);

        string prevPasswordEncrypted = dto.Password;
        Method prevMethod            = dto.EncryptMethod;
        byte[] prevSalt              = dto.Salt;

        dto.Password      = newPasswordEncription.DataEncrypted;
        dto.EncryptMethod = newPasswordEncription.EncryptionMethod;
        dto.Salt          = newPasswordEncription.IV.Value.ToArray();

        return await SaveChangesAnd(CheckUniqueViolation,
                                    writeContext,
                                    () =>
                                    {
                                        dto.Password      = prevPasswordEncrypted;
                                        dto.EncryptMethod = prevMethod;
                                        dto.Salt          = prevSalt;

                                        reporter.NewPasswordSameAsPrevious(serverId);
                                    },
                                    cancellationToken);
    }

    public async Task<bool>
        TryUpdateUriAsync(AnalyticsServerId serverId,
                          ServerAddress     newServerAddress,
                          IServerConfigurationReporter
                                            reporter,
                          CancellationToken cancellationToken)
    {
        await using var writeContext = GetContext();
        var dto = writeContext
                 .AnalyticsServerConfigurations
                 .SingleOrDefault(a => a.InternalId == serverId.ToString());
        if (dto is null)
        {
            reporter.ServerIdNotFound(serverId);
            return false;
        }

        dto.Url  = newServerAddress.ToString();
        dto.Seed = newServerAddress.Seed.Value.ToArray();

        return await SaveChangesAnd(CheckUniqueViolation,
                                    writeContext,
                                    () => reporter.NewAddressAndConnectionAlreadyTaken(serverId),
                                    cancellationToken);
    }
#endif

    public async Task<bool>
        TryUpdateLastKnownTitleAsync(AnalyticsServerId serverId,
                                     string            title,
                                     IServerConfigurationReporter
                                                       reporter,
                                     CancellationToken cancellationToken)
    {
        await using var writeContext = GetContext();
        var dto = writeContext.AnalyticsServerConfigurations
                              .SingleOrDefault(a => a.InternalId == serverId.ToString());
        if (dto is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        dto.LastKnowTitle = title;

        return await SaveChangesAnd(CheckUniqueViolation,
                                    writeContext,
                                    () => reporter.DatabaseIntegrityViolated(title),
                                    cancellationToken);
    }

    public async Task<bool>
        TryRemoveServerConfigurationAsync(AnalyticsServerId serverId,
                                          IServerConfigurationReporter
                                                            reporter,
                                          CancellationToken cancellationToken)
    {
        await using var writeContext = GetContext();
        var result = writeContext
                    .AnalyticsServerConfigurations
                    .Where(a => a.InternalId == serverId.ToString()).ExecuteDelete();
        if (0 == result)
        {
            reporter.ServerNotFound();
            return false;
        }

        AnalyticsServerRemoved?.Invoke(serverId);

        return true;
    }
    #endregion

    #region IAnalyticsServersConfigurationRepositoryReader
    public async Task<AnalyticsServerConfiguration?>
        TryGetServerConfigurationAsync(AnalyticsServerId serverId,
                                       IServerConfigurationReporter
                                                         reporter,
                                       CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();
        var dto = await readContext
                       .AnalyticsServerConfigurations
                       .SingleOrDefaultAsync(a => a.InternalId == serverId.ToString(),
                                             cancellationToken);

        return dto is {} && TryConvert(serverId,
                                       dto,
                                       reporter,
                                       out var result)
                   ? result
                   : null;
    }

    private bool TryConvert(AnalyticsServerId                serverId,
                            AnalyticsServerConfigurationDTO  dto,
                            IServerConfigurationReporter     reporter,
                            [NotNullWhen(true)]
                            out AnalyticsServerConfiguration? result)
    {
        var password = string.Empty;
        if (false == string.IsNullOrEmpty(dto.Password)
         && false == GuardantService.TryDecodeString(new EncryptedValue<string>(dto.Password,
                                                                        dto.EncryptMethod),
                                                     new IV(dto.Salt),
                                                     reporter,
                                                     out password))
        {
            result = null;
            return false;
        }

        if (false == TryConvertToAddress(dto,
                                         reporter,
                                         out var address))
        {
            result = null;
            return false;
        }

        result = new AnalyticsServerConfiguration(serverId,
                                                  address,
                                                  password,
                                                  dto.LastKnowTitle);
        return true;
    }
    #endregion

    #region IAnalyticsServersConfigurationRepositoryWriter
    public async Task<bool> TryAddServerConfigurationAsync(AnalyticsServerConfiguration cfg,
                                                           IAddConfigurationReporter    reporter,
                                                           CancellationToken            cancellationToken)
    {
        await using var context    = GetContext();
        var             iv         = GuardantService.GetRandomIV(reporter);
        if (false == GuardantService.TryEncodeString(cfg.Password, iv, reporter, out var encription))
            return false;
        var dto = new AnalyticsServerConfigurationDTO(cfg.ServerId.ToString(), cfg.Address.ToString(), encription.Value,
                                                      encription.Method, iv.Value, cfg.LastKnownTitle ?? string.Empty);

        context.AnalyticsServerConfigurations.Add(dto);

        var result = await SaveChangesAnd(CheckUniqueViolation,
                                          context,
                                          reporter.ConfigurationAlreadyExist,
                                          cancellationToken);
        if (result)
            AnalyticsServerAdded?.Invoke(cfg.ServerId, cfg);

        return result;
    }
    #endregion

    #region Helpers for converting
    private static bool TryConvertToAddress(AnalyticsServerConfigurationDTO dto,
                                            IRepositoryReporter             reporter,
                                            [NotNullWhen(true)]
                                            out ServerAddress? address)
    {
        if (false == Uri.TryCreate(dto.Url, UriKind.RelativeOrAbsolute, out var uri))
        {
            reporter.DatabaseIntegrityViolated($"'{dto.Url}' isn't Uri");
            address = default;
            return false;
        }

        address = new ServerAddress(uri);
        return true;
    }

    private static bool TryConvertToAnalyticsServerIdentity(AnalyticsServerConfigurationDTO dto,
                                                            IRepositoryReporter             reporter,
                                                            [NotNullWhen(true)]
                                                            out AnalyticsServerIdentity ? identity)
    {
        if (false == AnalyticsServerId.TryCreate(dto.InternalId, out var id))
        {
            reporter.DatabaseIntegrityViolated($"'{dto.InternalId}' isn't {nameof(AnalyticsServerId)}");
            identity = default;
            return false;
        }

        if (false == TryConvertToAddress(dto, reporter, out var address))
        {
            identity = null;
            return false;
        }

        identity = new AnalyticsServerIdentity(id,
                                               address,
                                               dto.LastKnowTitle);
        return true;
    }
    #endregion

    #region IStorage
    protected abstract DBContext GetContext();

    protected abstract bool CheckUniqueViolation(Exception exception);

    protected abstract bool CheckForeignKeyViolation(Exception exception);

    protected abstract bool CheckConstraintViolation(Exception exception,
                                                     string    constraintName);

    protected ILoggerFactory LoggerFactory { get; }

    protected IGuardantService GuardantService { get; }

    public Task InitAsync(CancellationToken cancellationToken)
    {
        return GetContext()
              .Database
              .MigrateAsync(cancellationToken);
    }

    private async Task<bool> SaveChangesAnd(Func<Exception, bool>   checkViolationKind,
                                            DBContext               context,
                                            Action                  report,
                                            CancellationToken       cancellationToken)
    {
        try
        {
            await context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException dbUpdateExceptione)
        {
            if (checkViolationKind(dbUpdateExceptione.InnerException ?? dbUpdateExceptione))
            {
                report();
                return false;
            }
            throw;
        }

        return true;
    }
    #endregion

    #region Channels reserving
    #region IChannelsReservingConfigStorage

    public event Action<IReadOnlyList<ChannelId<VideoServerId>>>? ReservingChannelsChanged;
    public event Action<IReadOnlyList<VideoServerId>>?            BackupServersChanged;

    public async Task<IReadOnlyList<ReservingChannelDescription>>
        GetReservingChannelsDescriptionsAsync(IRepositoryReporter reporter,
                                              CancellationToken   cancellationToken)
    {
        await using var readContext = GetContext();
        var dtos = await readContext.ReservingChannels
                                    .AsNoTracking()
                                    .Include(r => r.ServerConfiguration)
                                    .ToArrayAsync(cancellationToken);

        return ConvertToDescriptions(dtos, reporter);
    }

#if OUT_OF_BUILD // broken (ServerConfiguration.ServerId, OriginalVideoServerInternalId, a 6-argument ReservingChannelDTO exist nowhere); the copies built are TelreRex.Enterprise/Domain/CSharp/Storage/BaseImplementationStorage.cs GetReservingChannelsDescriptionsAsync (by server) and Storage/SourceCode/Impl/BaseImplementationStorage.cs UpdateReservingChannelsDescriptionsAsync
    public async Task<IReadOnlyList<ReservingChannelDescription>>
        GetReservingChannelsDescriptionsAsync(VideoServerId    videoServerId,
                                              IRepositoryReporter
                                                               reporter,
                                              CancellationToken
                                                               cancellationToken)
    {
        await using var readContext = GetContext();
        var dtos = await readContext.ReservingChannels
                                    .AsNoTracking()
                                    .Include(r => r.ServerConfiguration)
                                    .Where(r => r.ServerConfiguration.ServerId == videoServerId.ToString())
                                    .ToArrayAsync(cancellationToken);
        return ConvertToDescriptions(dtos, reporter);
    }

    public async Task
        UpdateReservingChannelsDescriptionsAsync(IReadOnlyList<ReservingChannelDescription>
                                                                reservingChannelsDescriptions,
                                                 IServersOperationReporter<VideoServerId>
                                                                reporter,
                                                 CancellationToken
                                                                cancellationToken)
    {
        await using var retrieveContext = GetContext();
        var videoServerDTOs = await retrieveContext.ReservingChannels
                                                   .Include(r => r.ServerConfiguration)
                                                   .ToArrayAsync(cancellationToken);
        var copyToRemove = videoServerDTOs.ToList();
        foreach (var description in reservingChannelsDescriptions)
        {
            var videoServer =
                videoServerDTOs.FirstOrDefault(s => s.ServerConfiguration.ServerId == description.ServerId.ToString());
            if (videoServer is null)
            {
                reporter.ServerIdNotFound(description.ServerId);
                continue;
            }

            var channel = copyToRemove.FirstOrDefault(c => c.OriginalVideoServerInternalId == description.ServerId.ToString()
                                        && c.OriginalChannelIndex == description.Index);
            if (channel is null)
            {
                retrieveContext.ReservingChannels.Add(new ReservingChannelDTO(
                                     description.ServerId.ToString(),
                                     description.Index,
                                     description.EndpointMediaType,
                                     description.RecordingIsEnabled,
                                     description.ArchivingDepth,
                                     description.TimeInMotionPercents));
            }
            else
            {
                channel.EndpointMediaType        = description.EndpointMediaType;
                channel.RecordingIsEnabled       = description.RecordingIsEnabled;
                channel.ArchivingDays_DaysDepth  = (byte) description.ArchivingDepth.Days;
                channel.ArchivingDays_MinutesDepth = (ushort)description.ArchivingDepth.Minutes;
                channel.TimeInMotionPercents     = (byte)description.TimeInMotionPercents;
                copyToRemove.Remove(channel);
            }
        }
        retrieveContext.RemoveRange(copyToRemove);

        await retrieveContext.SaveChangesAsync(cancellationToken);
    }
#endif
    #endregion

    #region IChannelsReservingStateStorage
    public async Task<IReadOnlyList<ChannelReplacement>>
        ReadStateAsync(IRepositoryReporter reporter,
                       CancellationToken   cancellationToken)
    {
        await using var readContext = GetContext();
        var dtos = await readContext.ChannelsReplacement
                                    .AsNoTracking()
                                    .ToArrayAsync(cancellationToken);

        return Convert(dtos, reporter);
    }

    public async Task WriteStateAsync(IReadOnlyList<ChannelReplacement> state,
                                      IRepositoryReporter               reporter,
                                      CancellationToken                 cancellationToken)
    {
        await using var writeContext        = GetContext();
        var             freeReplecements    = new List<ChannelReplacement>(state);
        var             replcementsToRemove = new List<ChannelReplacementDTO>();
        foreach (var dto in writeContext.ChannelsReplacement)
        {
            if (false == TryConvert(dto,
                                    reporter,
                                    out var currentReplacement))
                continue;

            var freeRecord = freeReplecements
               .Find(item => item.ReservedChannel == currentReplacement.ReservedChannel);
            if (freeRecord is not null)
            {
                if (freeRecord != currentReplacement)
                {
                    dto.BackupVideoServerInternalId = freeRecord.BackupChannel.ServerId.ToString();
                    dto.BackupChannelIndex          = freeRecord.BackupChannel.Index;
                    dto.OwnStartTime                = LocalDateTime.FromDateTime(freeRecord.StartOwnTime);
                }

                freeReplecements.Remove(freeRecord);
            }
            else replcementsToRemove.Add(dto);
        }
        writeContext.ChannelsReplacement.RemoveRange(replcementsToRemove);

        foreach(var forAdd in freeReplecements)
        {
            var dto = new ChannelReplacementDTO(forAdd.ReservedChannel.ServerId.ToString(),
                                                forAdd.ReservedChannel.Index,
                                                forAdd.BackupChannel  .ServerId.ToString(),
                                                forAdd.BackupChannel  .Index,
                                                LocalDateTime.FromDateTime(forAdd.StartOwnTime));
            writeContext.ChannelsReplacement.Add(dto);
        }

        await writeContext.SaveChangesAsync(cancellationToken);
    }
    #endregion

    #region IChannelsReservingHistoryStorage
    public async Task<IReadOnlyList<ChannelReservingRecord>>
        ReadHistoryAsync(IRepositoryReporter reporter,
                         CancellationToken   cancellationToken)
    {
        await using var readContext = GetContext();
        var dtos = await readContext.ReservationHistories
                                    .AsNoTracking()
                                    .OrderBy(dto => dto.ReservedChannelDateTimeStart)
                                    .ToArrayAsync(cancellationToken);

        return Convert(dtos, dtos.Length, reporter);
    }

#if OUT_OF_BUILD // broken (written against another schema: ReservationHistoryPlayInfoDTO, EndpointMediaType, Source* members exist nowhere); the copies built are TelreRex.Enterprise.Storage/BaseImplementationStorage.ReservingHistory.cs ReadHistoryAsync (by server) and Enterprise/Storage/BaseImplementationStorage.cs ReadNearbyHistoryAsync
    public async Task<IReadOnlyList<ChannelReservingRecord>>
        ReadHistoryAsync(VideoServerId               serverId,
                         IReadOnlyList<uint>         channelsIndexes,
                         TimeRange                   timeRange,
                         DateTime                    serverCurrentTime,
                         IRepositoryReporter         reporter,
                         CancellationToken           cancellationToken)
    {
        await using var readContext = GetContext();
        var dtos = await (from history in readContext.ReservationHistories.AsNoTracking()
                          where history.ReservedChannelDateTimeStart <=  timeRange.End
                             && timeRange.Start <= history.ReservedChannelDateTimeEnd
                             && history.ReservedVideoServerInternalId == serverId.ToString()
                             &&  (channelsIndexes.Count == 0 || channelsIndexes.Contains(history.ReservedChannelIndex))
                          select new ReservationHistoryDTO.
                                     ReservationHistoryPlayInfoDTO(
                                         history.Id,
                                         serverId.ToString(),
                                         history.ReservedChannelIndex,
                                         history.EndpointMediaType,
                                         history.ReservedChannelDateTimeStart,
                                         history.ReservedChannelDateTimeEnd - history.ReservedChannelDateTimeStart,
                                         history.SourceVideoServerInternalId,
                                         history.SourceChannelIndex,
                                         history.SourceMediaType,
                                         history.CreatedByUser,
                                         history.CreationTimeCauseByUser,
                                         serverCurrentTime: serverCurrentTime)
                          ).ToArrayAsync(cancellationToken);

        return Convert(dtos, dtos.Length, reporter);
    }

    public async Task<IReadOnlyList<ChannelReservingRecord>>
        ReadNearbyHistoryAsync(VideoServerId               serverId,
                               IReadOnlyList<uint>         channelsIndexes,
                               DateTime                    time,
                               DateTime                    serverCurrentTime,
                               IRepositoryReporter         reporter,
                               CancellationToken           cancellationToken)
    {
        await using var readContext = GetContext();
        var localTime = LocalDateTime.FromDateTime(time);
        var dtos = await (readContext.ReservationHistories.AsNoTracking()
                                     .Where(history => history.ReservedChannelDateTimeStart <= localTime
                                                    && history.ReservedVideoServerInternalId == serverId.ToString()
                                                    && (channelsIndexes.Count == 0 || channelsIndexes.Contains(history.ReservedChannelIndex)))
                                     .GroupBy(history => history.ReservedChannelIndex)
                                     .Select(group => group.OrderByDescending(h => h.ReservedChannelDateTimeStart)
                                                           .Select(h => new ReservationHistoryDTO.
                                                                            ReservationHistoryPlayInfoDTO(
                                                                                h.Id,
                                                                                serverId.ToString(),
                                                                                h.ReservedChannelIndex,
                                                                                h.EndpointMediaType,
                                                                                h.ReservedChannelDateTimeStart,
                                                                                h.ReservedChannelDateTimeEnd - h.ReservedChannelDateTimeStart,
                                                                                h.SourceVideoServerInternalId,
                                                                                h.SourceChannelIndex,
                                                                                h.SourceMediaType,
                                                                                h.CreatedByUser,
                                                                                h.CreationTimeCauseByUser,
                                                                                serverCurrentTime: serverCurrentTime)).First()
                                          )
                    ).ToArrayAsync(cancellationToken);

        return Convert(dtos, dtos.Length, reporter);
    }
#endif
    #endregion
    #endregion
}
