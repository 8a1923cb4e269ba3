using TelreRex.Enterprise.Domain.Events;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Domain.Shared;
using NodaTime;
using EntitiesDomain = TelreRex.Enterprise.Storage.Entities.Domain;
using TelreRex.Enterprise.Domain.Servers;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Implements `IStorage` interface.<p/>
///
/// Provides methods that gets and sets information from/to relation database.
/// The concrete database is unknown.<p/>
///
/// Note, that `IStorage` is more like domain abstraction instead of relation storage.
/// That's helps using classic SQL databases or something else like NoSql databases.
/// </summary>
public abstract partial class BaseImplementationStorage : 
    IStorage,
    IVideoServersConfigurationRepository,
    IAnalyticsServersConfigurationRepository,
    IUsersRepository,
    IRolesRepository,
    IChannelsReservingConfigStorage,
    IChannelsReservingStateStorage,
    IChannelsReservingHistoryStorage,
    IUserActionsRepository,
    IEventsHandlingConfigStorage,
    IEventsHandlingHistoryStorage
{
}
