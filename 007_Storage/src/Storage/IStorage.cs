using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Все хранилища сервера предприятия в базе данных
/// </summary>
public interface IStorage :
    IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository,
    IUsersRepository, IRolesRepository,
    IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage,
    IUserActionsRepository,
    IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter
{
    /// <summary>
    /// Приводит схему базы данных к текущей (применяет миграции)
    /// </summary>
    Task InitAsync(CancellationToken cancellationToken);
}
