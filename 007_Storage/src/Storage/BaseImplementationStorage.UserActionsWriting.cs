/*
 * Stores user actions as database rows and turns stored rows back into domain actions. Each public
 * WriteAsync overload picks a row subtype and passes a callback that fills that subtype's Details.
 * WriteInternal sets the fields every action shares, runs the callback, then inserts and saves the
 * row through a new context from GetContext. TryConvert goes the other way: it matches the row's
 * runtime subtype and rebuilds the matching action, or reports an integrity violation through the
 * reporter and returns false. When _userActionsArchiveDepth is zero, nothing is written at all.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using NodaTime.Extensions;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Storage.Entities.UserActions;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage: 
    IStorage,
    IVideoServersConfigurationRepository, 
    IAnalyticsServersConfigurationRepository,
    IUsersRepository,
    IRolesRepository,
    IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage,
    IUserActionsRepository, IUserActionsWriter,
    Domain.EventsHandling.IEventsHandlingConfigStorage, Domain.EventsHandling.IEventsHandlingHistoryStorage,
    Domain.EventsHandling.IEventsHandlingHistoryWriter
{
    /// <summary>
    /// Explicit interface implementation, so the value is only reachable through an
    /// IUsersRepository reference; it always reports Full.
    /// </summary>
    UserRepositoryCapabilities IUsersRepository.Capabilities { get; } = UserRepositoryCapabilities.Full;

    #region Writing user actions

    #region Public members

    /// <summary>
    /// A failed login carries nothing beyond the shared fields, so the details callback is empty;
    /// the logged-in and logged-out overloads below follow the same pattern.
    /// </summary>
    public Task WriteAsync(UserFailedToLoginAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserFailedToLoginAction, FailedToLogin>(action, (_, _) => {}, cancellationToken);
    }

    public Task WriteAsync(UserLoggedInAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserLoggedInAction, LoggedIn>(action, (_, _) => {}, cancellationToken);
    }

    public Task WriteAsync(UserLoggedOutAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserLoggedOutAction, LoggedOut>(action, (_, _) => {}, cancellationToken);
    }

    /// <summary>
    /// Channel indexes are stored as strings. Video lists every channel and Audio only those with
    /// HasAudio, e.g. channels 1 (audio) and 3 (no audio) give Video ["1","3"] and Audio ["1"].
    /// Realtime viewing has no range, so Start and End stay unset.
    /// </summary>
    public Task WriteAsync(UserWatchedChannelsInRealtimeAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserWatchedChannelsInRealtimeAction, WatchedChannelsInRealtime>(action, (a, dto) =>
        {
            var channelsVideo = a.Channels.Select(c => c.Index.ToString()).ToArray();
            var channelsWithAudio = a.Channels.Where(c => c.HasAudio).Select(c => c.Index.ToString()).ToArray();
            dto.Details = new ChannelsAndRangeDetails
            {
                Video = channelsVideo,
                Audio = channelsWithAudio
            };
        }, cancellationToken);
    }

    public Task WriteAsync(UserWatchedChannelsInArchiveAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserWatchedChannelsInArchiveAction, WatchedChannelsInArchive>(action, (a, dto) =>
        {
            var channelsVideo = a.Channels.Select(c => c.Index.ToString()).ToArray();
            var channelsWithAudio = a.Channels.Where(c => c.HasAudio).Select(c => c.Index.ToString()).ToArray();
            // Ticks are copied unchanged and only the kind is marked Utc, so no time-zone shift
            // happens here; the export overload below builds its range the same way.
            var minTime = new DateTime(a.Range.Start.Ticks, DateTimeKind.Utc);
            var maxTime = new DateTime(a.Range.End.Ticks, DateTimeKind.Utc);
            dto.Details = new ChannelsAndRangeDetails
            {
                Start = minTime,
                End = maxTime,
                Video = channelsVideo,
                Audio = channelsWithAudio
            };
        }, cancellationToken);
    }

    public Task WriteAsync(UserExportedChannelsAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserExportedChannelsAction, ExportedChannels>(action, (a, dto) =>
        {
            var channelsVideo = a.Channels.Select(c => c.Index.ToString()).ToArray();
            var channelsWithAudio = a.Channels.Where(c => c.HasAudio).Select(c => c.Index.ToString()).ToArray();
            var minTime = new DateTime(a.Range.Start.Ticks, DateTimeKind.Utc);
            var maxTime = new DateTime(a.Range.End.Ticks, DateTimeKind.Utc);
            dto.Details = new ChannelsAndRangeDetails
            {
                Start = minTime,
                End = maxTime,
                Video = channelsVideo,
                Audio = channelsWithAudio
            };
        }, cancellationToken);
    }

    public Task WriteAsync(UserRotatedCameraAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserRotatedCameraAction, RotatedCamera>(action, (a, dto) =>
        {
            // The channel is saved as text, and TryConvert has to parse it back with
            // uint.TryParse; the pin action below stores integers instead.
            dto.Details = new ChannelDetails()
            {
                ChannelId = a.Channel.ToString()
            };
        }, cancellationToken);
    }

    public Task WriteAsync(UserSwitchedOutPinAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserSwitchedOutPinAction, SwitchedOutPin>(action, (a, dto) =>
        {
            // Channel and pin are narrowed to int for storage; TryConvert casts them back to uint.
            dto.Details = new ()
            {
                ChannelId = (int)a.Channel,
                PinId = (int)a.Pin,
                State = a.State
            };
        }, cancellationToken);
    }

    public Task WriteAsync(UserRanEventAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserRanEventAction, RanEvent>(action, (a, dto) =>
        {
            dto.Details = new ()
            {
                EventId = a.EventId
            };
        }, cancellationToken);
    }

    public Task WriteAsync(UserGotServersLogAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserGotServersLogAction, GotServersLog>(action, (a, dto) =>
        {
            var minTime = new DateTime(a.Range.Start.Ticks, DateTimeKind.Utc);
            var maxTime = new DateTime(a.Range.End.Ticks, DateTimeKind.Utc);
            dto.Details = new RangeDetails
            {
                Start = minTime,
                End = maxTime
            };
        }, cancellationToken);
    }

    public Task WriteAsync(UserTookSnapshotAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return WriteInternal<UserTookSnapshotAction, TookSnapshoot>(action, (a, dto) =>
        {
            dto.Details = new ()
            {
                ChannelId = a.Channel.ToString(),
                SnapshootTime = new(a.SnapshotTime.Ticks, DateTimeKind.Utc),
                Description = a.Description
            };
        }, cancellationToken);
    }

    #endregion

    #region Private members

    /// <summary>
    /// TDto must have a parameterless constructor so a fresh row of the requested subtype can be
    /// created; the callback then only has to add subtype-specific Details.
    /// </summary>
    private async Task WriteInternal<TAction, TDto>(TAction action, Action<TAction, TDto> appendDetails, CancellationToken cancellationToken)
        where TAction : UserAction
        where TDto : UserActionDTO, new()
    {
        // A zero archive depth disables the user-action log: the method returns before building a
        // row or opening a context.
        if (_userActionsArchiveDepth == TimeSpan.Zero)
        {
            return;
        }
        
        // UserId is optional, and the row holds its InternalId or null. ServerTime comes from the
        // action's own timestamp, while EnterpriseTime records this machine's local clock at the
        // moment of writing.
        var dto = new TDto
        {
            ServerId = action.ServerId.ToString(),
            UserName = action.UserName,
            UserId = action.UserId?.InternalId,
            UserAddress = action.UserAddress,
            ServerTime = action.Timestamp.ToLocalDateTime(),
            EnterpriseTime = DateTime.Now.ToLocalDateTime()
        };

        // Runs after the shared fields are set and before the context is opened, so the row is
        // complete when it is added.
        appendDetails(action, dto);

        // Each write gets its own context, which is disposed asynchronously when the method exits,
        // after the save.
        await using var writeContext = GetContext();
        
        // AddAsync only starts tracking the row; nothing reaches the database until
        // SaveChangesAsync.
        await writeContext.UserActions.AddAsync(dto, cancellationToken);
        
        // If cancellation fires before or during this call, the row may not be stored; the
        // exception goes back to the caller.
        await writeContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns false with a null action in three cases: the server id is invalid, a channel index
    /// stored as text fails to parse, or the row subtype has no case below. Each failure is first
    /// reported as a database integrity violation. NotNullWhen(true) lets callers use the action
    /// without a null check after a true result.
    /// </summary>
    private static bool TryConvert(UserActionDTO dto, [NotNullWhen(true)] out UserAction? userAction, IRepositoryReporter reporter)
    {
        if (!VideoServerId.TryCreate(dto.ServerId, out var serverId))
        {
            reporter.DatabaseIntegrityViolated($"'{dto.ServerId}' isn't VideoServerId");
            userAction = null;
            return false;
        }

        // A null UserId column becomes a null UserId, which matches how WriteInternal stores a
        // missing user.
        UserId? userId = dto.UserId is {} userIdValue ? new UserId(userIdValue) : null;
        // Only ServerTime is used to rebuild the action; EnterpriseTime is not read back.
        var localTime = dto.ServerTime.ToDateTimeUnspecified();

        switch (dto)
        {
            case FailedToLogin:
            {
                userAction = new UserFailedToLoginAction(localTime, serverId, userId, 
                    dto.UserName, dto.UserAddress);
                return true;
            }
            
            case LoggedIn:
            {
                userAction = new UserLoggedInAction(localTime, serverId, userId, dto.UserName,
                    dto.UserAddress);
                return true;
            }
            
            case LoggedOut:
            {
                userAction = new UserLoggedOutAction(localTime, serverId, userId, dto.UserName,
                    dto.UserAddress);
                return true;
            }

            case WatchedChannelsInRealtime watchedChannelsInRealtime:
            {
                // Realtime rows have no range, so only the channel list is recovered from the
                // details.
                Convert(watchedChannelsInRealtime.Details, out var channels);
                userAction = new UserWatchedChannelsInRealtimeAction(
                    localTime, 
                    serverId, 
                    userId, dto.UserName, dto.UserAddress, 
                    channels);
                return true;
            }

            case WatchedChannelsInArchive watchedChannelsInArchive:
            {
                // Archive and export rows store both channels and a range, so this two-output
                // overload recovers both.
                Convert(watchedChannelsInArchive.Details, out var channels, out var range);
                userAction = new UserWatchedChannelsInArchiveAction(
                    localTime, 
                    serverId, 
                    userId, dto.UserName, dto.UserAddress, 
                    range, channels);
                return true;
            }

            case ExportedChannels exportedChannels:
            {
                Convert(exportedChannels.Details, out var channels, out var range);
                userAction = new UserExportedChannelsAction(
                    localTime, 
                    serverId, 
                    userId, dto.UserName, dto.UserAddress, 
                    range, channels);
                return true;
            }

            case RotatedCamera rotatedCamera:
            {
                // Non-numeric or negative text fails uint.TryParse, so the row is rejected instead
                // of throwing.
                if (!uint.TryParse(rotatedCamera.Details.ChannelId, out var channelId))
                {
                    reporter.DatabaseIntegrityViolated($"'{rotatedCamera.Details.ChannelId}' isn't channel index");
                    userAction = null;
                    return false;
                }
                
                userAction = new UserRotatedCameraAction(localTime, 
                    serverId, 
                    userId, dto.UserName, dto.UserAddress, 
                    channelId);
                return true;
            }

            case SwitchedOutPin switchedOutPin:
            {
                var d = switchedOutPin.Details;
                // Reverses the int narrowing from the write side by casting back to uint.
                userAction = new UserSwitchedOutPinAction(localTime, 
                    serverId, 
                    userId, dto.UserName, dto.UserAddress,
                    (uint)d.ChannelId, (uint)d.PinId, d.State);
                return true;
            }

            case RanEvent ranEvent:
            {
                userAction = new UserRanEventAction(localTime, serverId, userId, dto.UserName, dto.UserAddress, 
                    ranEvent.Details.EventId);
                return true;
            }

            case GotServersLog gotServersLog:
            {
                // The stored Start and End are converted separately and then paired into a
                // TimeRange.
                var range = new TimeRange(Convert(gotServersLog.Details.Start), Convert(gotServersLog.Details.End));
                userAction = new UserGotServersLogAction(localTime, serverId, userId, dto.UserName, dto.UserAddress, 
                    range);
                return true;
            }

            case TookSnapshoot tookSnapshoot:
            {
                var d = tookSnapshoot.Details;
                // Same check as for a rotated camera: the snapshot's channel was stored as text
                // and must parse as a uint.
                if (!uint.TryParse(d.ChannelId, out var channelId))
                {
                    reporter.DatabaseIntegrityViolated($"'{d.ChannelId}' isn't channel index");
                    userAction = null;
                    return false;
                }

                userAction = new UserTookSnapshotAction(localTime, serverId, userId, dto.UserName, dto.UserAddress, 
                    channelId, Convert(d.SnapshootTime), d.Description);
                return true;
            }
            
            // Any row subtype not matched above is reported by its runtime type name and skipped
            // rather than throwing.
            default:
            {
                reporter.DatabaseIntegrityViolated($"Can't translate '{dto.GetType().Name}' to UserAction");
                userAction = null;
                return false;
            }
        }
    }

    #endregion
    
    #endregion

    #region Implementation of IUsersRepository

    /// <summary>
    /// Events on IUsersRepository; they are nullable because they stay null until a handler
    /// subscribes.
    /// </summary>
    public event Action<UserIdentity>? UserRemoved;
    public event Action<UserDescription>? UserPropertiesChanged;
    public event Action<UserLocalSecurity>? UserLocalSecurityChanged;
    
    #endregion
}
