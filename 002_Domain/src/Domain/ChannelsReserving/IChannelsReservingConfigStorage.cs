/*
 * The storage contract for reservation configuration: descriptions of reserving channels, for all
 * servers or for one video server, and the set of backup video servers. It can also list the
 * servers that can be reserved and those that can be backed up. Reads report through a repository
 * reporter, and updates report through server-operation or reservation-config reporters.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Хранилище конфигурации резервирования
/// </summary>
public interface IChannelsReservingConfigStorage
{
    /// <summary>
    /// The argument type matches IChannelsReservingService.UpdateConfig and
    /// IChannelSettingsWatcher.UpdateConfig for channel lists, so either can be subscribed
    /// directly.
    /// </summary>
    event Action<IReadOnlyList<ChannelId<VideoServerId>>> ReservingChannelsChanged;
    /// <summary>
    /// The argument type matches the IChannelsReservingService.UpdateConfig overload that takes the
    /// list of backup servers.
    /// </summary>
    event Action<IReadOnlyList<VideoServerId>> BackupServersChanged;

    Task<IReadOnlyList<ReservingChannelDescription>> GetReservingChannelsDescriptionsAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ReservingChannelDescription>> GetReservingChannelsDescriptionsAsync(VideoServerId videoServerId,
        IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task UpdateReservingChannelsDescriptionsAsync(IReadOnlyList<ReservingChannelDescription> reservingChannelsDescriptions,
        IServersOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<VideoServerIdentity>> GetBackupVideoServersAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<VideoServerIdentity>> GetReservableVideoServersAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<VideoServerIdentity>> GetBackupableVideoServersAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    Task UpdateBackupVideoServers(IReadOnlyList<VideoServerId> backupVideoServers, IChannelReservingConfigReporter reporter,
        CancellationToken cancellationToken);
}
