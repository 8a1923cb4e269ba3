/*
 * Turns a domain user action into its API record. A type switch picks the matching record and
 * fills in what the action itself lacks: channel titles come from the titles cache, and an output
 * pin name or a user event name comes from the components descriptions cache. The common fields
 * are then added to whichever record was built. An action of any other type is reported and gives
 * null.
 */
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.UserActionsApi;
using TelreRex.Enterprise.SDK.API.VideoServersApi;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;
using DomainActions = TelreRex.Enterprise.Domain.UserActions;

namespace TelreRex.Enterprise.Api.UserActions;

/// <summary>
/// Действия пользователей для API: с названиями сервера, каналов, выходов и событий, где они известны
/// </summary>
internal sealed class UserActionsConverter(ITitlesCache<VideoServerId> titlesCache,
    IVideoServersComponentsDescriptionsCache componentsDescriptionsCache)
{
    /// <returns>The action, or null if its type is unsupported (reported)</returns>
    public async Task<UserAction?> ConvertOrNull(DomainActions.UserAction action, IServerPropertiesReaderReporter<VideoServerId> reporter,
        CancellationToken cancellationToken)
    {
        // Looks up a channel's title by the action's own server and the given index; every arm
        // that carries channels goes through here.
        ChannelDescription Channel(uint index) => new(index, titlesCache.GetChannelTitle(new ChannelId<VideoServerId>(action.ServerId, index)));
        IReadOnlyList<WatchedChannelDescription> Channels(IReadOnlyList<DomainActions.ChannelIndexWithAudio> channels) =>
            channels.Select(c => new WatchedChannelDescription(c.Index, Channel(c.Index).Title, c.HasAudio)).ToList();

        // The first matching arm wins. A pin name stays null when the cache has no pins for that
        // channel or none with the pin's id. An event name stays null when the server's events are
        // unknown or the id isn't among them. Only the user event arm awaits.
        UserAction? result = action switch
        {
            DomainActions.UserFailedToLoginAction => new UserFailedToLoginAction(),
            DomainActions.UserLoggedInAction => new UserLoggedInAction(),
            DomainActions.UserLoggedOutAction => new UserLoggedOutAction(),
            DomainActions.UserWatchedChannelsInRealtimeAction a => new UserWatchedChannelsInRealtimeAction(Channels(a.Channels)),
            DomainActions.UserWatchedChannelsInArchiveAction a => new UserWatchedChannelsInArchiveAction(a.Range, Channels(a.Channels)),
            DomainActions.UserExportedChannelsAction a => new UserExportedChannelsAction(a.Range, Channels(a.Channels)),
            DomainActions.UserRotatedCameraAction a => new UserControlledCameraAction(Channel(a.Channel)),
            DomainActions.UserSwitchedOutPinAction a => new UserSwitchedOutPinAction(Channel(a.Channel), a.Pin,
                componentsDescriptionsCache.TryGetCameraOutPinsDescriptions(a.ServerId, a.Channel, reporter, out var pins)
                    ? pins.FirstOrDefault(p => p.PinId == a.Pin)?.Name : null, a.State),
            DomainActions.UserRanEventAction a => new UserRanEventAction(a.EventId,
                (await componentsDescriptionsCache.TryGetUserEventsDescriptionsAsync(a.ServerId, reporter, cancellationToken))
                    ?.FirstOrDefault(e => e.EventId == a.EventId)?.Name),
            DomainActions.UserGotServersLogAction a => new UserGotServersLogAction(a.Range),
            DomainActions.UserTookSnapshotAction a => new UserTookSnapshootAction(Channel(a.Channel), a.SnapshotTime, a.Description),
            _ => null
        };

        if (result is null)
        {
            // Only the discard arm leads here.
            reporter.UnsupportedType(action.GetType());
            return null;
        }

        // The arms set just their own fields; this copy gives every record the timestamp, the
        // server with its cached title, and the user's id, name and address.
        return result with
        {
            Timestamp = action.Timestamp,
            Server = new VideoServerDescription(action.ServerId, titlesCache.GetServerTitle(action.ServerId)),
            UserId = action.UserId,
            UserName = action.UserName,
            UserAddress = action.UserAddress
        };
    }
}
