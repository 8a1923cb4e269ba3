using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Storage
{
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
  }
}
