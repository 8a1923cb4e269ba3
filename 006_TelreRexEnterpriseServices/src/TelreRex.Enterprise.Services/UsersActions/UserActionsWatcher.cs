/*
 * Turns user-action log messages from connected video servers into typed user-action records and
 * writes them through IUserActionsWriter. Server events push messages into a bounded channel, and
 * one background loop started in StartAsync reads them, resolves the sender name to a UserId
 * through a cache and the repository, and picks the action type from the message's runtime type.
 * StopAsync detaches the handlers, completes the channel and waits for the loop to drain and
 * signal the semaphore. Only after that does it cancel the lifetime token that the loop's writes
 * use. Messages are queued only while the licensing flag for user-actions logging is on.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Channels;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelreRex.Archive;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Messaging;
using Guardant;

namespace TelreRex.Enterprise.Services.UsersActions;

public sealed class UserActionsWatcher
    : IHostedService, IDisposable
{
    private readonly ConnectedVideoServersWatcher _serversWatcher;
    private readonly IUserActionsWriter _userActionsWriter;
    private readonly IUsersRepository _usersRepository;
    private readonly IReportersFactory _reportersFactory;

    /// <summary>
    /// Producer side is OnUserAction and consumer side is ProcessAsync; the 1000-item bound caps
    /// queued messages.
    /// </summary>
    private readonly Channel<Entry> _channel;

    private readonly CancellationTokenSource _lifeTime = new();
    private readonly ConcurrentDictionary<VideoServerId, IDisposable> _subscriptions = new ();
    /// <summary>
    /// Starts at 0 with a maximum of 1; ProcessAsync releases it once its read loop ends, which is
    /// what StopAsync waits for.
    /// </summary>
    private readonly SemaphoreSlim _stoppedEvent = new SemaphoreSlim(0, 1);
    
    /// <summary>
    /// Maps the trimmed sender name string to its looked-up user id; sliding expiration drops a
    /// name after five minutes without reads.
    /// </summary>
    private readonly MemoryCache _usersIdsCache = new(new MemoryCacheOptions());
    private readonly MemoryCacheEntryOptions _usersIdsCacheOptions = new MemoryCacheEntryOptions()
        .SetSlidingExpiration(TimeSpan.FromMinutes(5));

    public UserActionsWatcher(
        ConnectedVideoServersWatcher serversWatcher,
        IUserActionsWriter userActionsWriter,
        IUsersRepository usersRepository,
        IReportersFactory reportersFactory)
    {
        _serversWatcher = serversWatcher;
        _userActionsWriter = userActionsWriter;
        _usersRepository = usersRepository;
        _reportersFactory = reportersFactory;

        _channel = Channel.CreateBounded<Entry>(1000);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _serversWatcher.Connected += OnServerConnected;
        _serversWatcher.BeforeDisconnect += OnBeforeServerDisconnect;

        // ProcessAsync runs in the background, so StartAsync returns at once.
        TaskHelper.SafeRunTask(ProcessAsync, cancellationToken);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Once the lifetime token has been cancelled, the service has already stopped, and later
        // calls return here.
        if (_lifeTime.IsCancellationRequested)
            return;

        _serversWatcher.Connected -= OnServerConnected;
        _serversWatcher.BeforeDisconnect -= OnBeforeServerDisconnect;
            
        foreach (var subscription in _subscriptions.Values)
            subscription.Dispose();

        _subscriptions.Clear();
            
        // Completing the writer lets ReadAllAsync finish after the items already queued are
        // processed, so the loop exits instead of waiting forever.
        _channel.Writer.TryComplete();

        try
        {
            // If the host's stop token fires first, the wait is abandoned and the cancellation is
            // swallowed, so stopping carries on without the drain finishing.
            await _stoppedEvent.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException _)
        {
        }

        // Cancelled after the drain so that pending WriteAsync calls, which take _lifeTime.Token,
        // are not cut short while the queue empties.
        _lifeTime.Cancel();
    }

    public void Dispose()
    {
        _lifeTime.Dispose();
        _usersIdsCache.Dispose();
    }

    private async Task ProcessAsync()
    {
        // A single consumer, so messages are written one at a time in the order they were queued.
        await foreach (var entry in _channel.Reader.ReadAllAsync())
        {
            var timestamp = entry.LogMessage.Timestamp;
            var serverId = entry.ServerId;
            // Surrounding quote characters are stripped, so a sender of "\"op1\"" becomes op1
            // before lookup.
            var userName = entry.LogMessage.SenderName.Trim('"');
            var userAddress = entry.LogMessage.SenderAddress.Equals(IPAddress.Any)
                ? "localhost"
                : entry.LogMessage.SenderAddress.ToString();
            // The sender name is resolved for every message, even for the access-denied case,
            // which then replaces both name and id.
            var userId = await TryGetUserByNameAsync(userName, _lifeTime.Token);
            var cameraId = (uint)entry.LogMessage.ChannelID;
                
            // A new reporter is created for each message and disposed at the end of the iteration.
            using var reporter = _reportersFactory.CreateCommonReporter(logLevel: LogLevel.Error);

            switch (entry.LogMessage)
            {
                case AccessDeniedLogMessage accessDeniedLogMessage:
                {
                    // Failed logins are attributed to the name inside the message, not to the
                    // sender, and the host from the message becomes the machine name.
                    userName = accessDeniedLogMessage.UserName.Trim('"');
                    userId = await TryGetUserByNameAsync(userName, _lifeTime.Token);
                    
                    var userFailedToLoginAction = new UserFailedToLoginAction(
                        timestamp: timestamp,
                        serverId: serverId,
                        userId: userId,
                        userName!,
                        machineName: accessDeniedLogMessage.Host);

                    await _userActionsWriter.WriteAsync(userFailedToLoginAction, reporter, _lifeTime.Token);

                    break;
                }
                case EventRaiseLogMessage eventLogMessage:
                {
                    var userRanEventAction = new UserRanEventAction(
                        timestamp: timestamp,
                        serverId: serverId,
                        userId: userId,
                        userName!,
                        machineName: userAddress,
                        eventId: eventLogMessage.EventId);

                    await _userActionsWriter.WriteAsync(userRanEventAction, reporter, _lifeTime.Token);

                    break;
                }
                case IPCameraOutPinSwitchingLogMessage pinLogMessage:
                {
                    var pinIndex = (uint)pinLogMessage.PinIndex;
                    var userSwitchedOutputPin = new UserSwitchedOutPinAction(
                        timestamp: timestamp,
                        serverId: serverId,
                        userId: userId,
                        userName: userName,
                        machineName: userAddress,
                        cameraId: cameraId,
                        pinIndex: pinIndex,
                        state: pinLogMessage.State);

                    await _userActionsWriter.WriteAsync(userSwitchedOutputPin, reporter, _lifeTime.Token);

                    break;
                }
                case PtzControlLogMessage:
                {
                    var userRotatedCources = new UserRotatedCameraAction(
                        timestamp: timestamp,
                        serverId: serverId,
                        userId: userId,
                        userName: userName,
                        machineName: userAddress,
                        cameraId: cameraId);

                    await _userActionsWriter.WriteAsync(userRotatedCources, reporter, _lifeTime.Token);

                    break;
                }
                case SnapshotTakenMessage snapshotTakenMessage:
                {
                    // Snapshots take the camera from the message's own Channel field instead of
                    // ChannelID.
                    cameraId = (uint) snapshotTakenMessage.Channel;
                        
                    var userSnapshootCameraAction = new UserTookSnapshotAction(
                        timestamp,
                        serverId,
                        snapshotTakenMessage.UserId ?? userId,
                        userName!,
                        machineName: snapshotTakenMessage.MachineName,
                        cameraId,
                        snapshootTime: snapshotTakenMessage.SnapshootTime,
                        description: snapshotTakenMessage.Description);

                    await _userActionsWriter.WriteAsync(userSnapshootCameraAction, reporter, _lifeTime.Token);

                    break;
                }
                case UserActionPlayerReportMessage playerLogMessage:
                {
                    // A non-None MiscMask is recorded as a server-log view, otherwise IsExport
                    // selects an export, and any other player report counts as archive viewing.
                    if (playerLogMessage.MiscMask != PlayerMiscMask.None)
                    {
                        var userWatchedServersAction = new UserGotServersLogAction(
                            timestamp: timestamp,
                            serverId: serverId,
                            userId: userId,
                            userName: userName!,
                            machineName: userAddress,
                            watchingRange: playerLogMessage.WatchingRange);

                        await _userActionsWriter.WriteAsync(userWatchedServersAction, reporter, _lifeTime.Token);
                    }
                    else if (playerLogMessage.IsExport)
                    {
                        var userWatchedCamerasAction = new UserExportedChannelsAction(
                            timestamp: timestamp,
                            serverId: serverId,
                            userId: userId,
                            userName: userName!,
                            machineName: userAddress,
                            watchingRange: playerLogMessage.WatchingRange,
                            usedCameras: Convert(playerLogMessage.Cameras));

                        await _userActionsWriter.WriteAsync(userWatchedCamerasAction, reporter, _lifeTime.Token);
                    }
                    else
                    {
                        var userWatchedCamerasAction = new UserWatchedChannelsInArchiveAction(
                            timestamp: timestamp,
                            serverId: serverId,
                            userId: userId,
                            userName: userName!,
                            machineName: userAddress,
                            watchingRange: playerLogMessage.WatchingRange,
                            usedCameras: Convert(playerLogMessage.Cameras));

                        await _userActionsWriter.WriteAsync(userWatchedCamerasAction, reporter, _lifeTime.Token);
                    }

                    break;
                }
                case UserActionRtFilterMessage rtActionLogMessage:
                {
                    var userWatchedCamerasAction = new UserWatchedChannelsInRealtimeAction(
                        timestamp: timestamp,
                        serverId: serverId,
                        userId: userId,
                        userName: userName!,
                        machineName: userAddress,
                        usedCameras: Convert(rtActionLogMessage.Channels));

                    await _userActionsWriter.WriteAsync(userWatchedCamerasAction, reporter, _lifeTime.Token);

                    break;
                }
                case UserLoginLogMessage:
                {
                    var userLoggedIn = new UserLoggedInAction(
                        timestamp: timestamp,
                        serverId: serverId,
                        userId: userId,
                        userName: userName,
                        machineName: userAddress);

                    await _userActionsWriter.WriteAsync(userLoggedIn, reporter, _lifeTime.Token);

                    break;
                }
                case UserLogoutLogMessage:
                {
                    var userLoggedOut = new UserLoggedOutAction(
                        timestamp: timestamp,
                        serverId: serverId,
                        userId: userId,
                        userName: userName,
                        machineName: userAddress);

                    await _userActionsWriter.WriteAsync(userLoggedOut, reporter, _lifeTime.Token);

                    break;
                }
            }
        }
        // Reached only after the channel is completed and drained, and it signals StopAsync.
        _stoppedEvent.Release();
    }

    private async ValueTask<UserId?> TryGetUserByNameAsync(string userName, CancellationToken cancellationToken)
    {
        // The "system" sender never maps to a user and bypasses both cache and repository.
        if (userName == "system")
            return null;

        // A cache hit returns the stored result without asking the repository again.
        if (_usersIdsCache.TryGetValue(userName, out object? userCachedId))
            return (UserId?)userCachedId;

        // The raw string is the cache key, while the parsed UserName is what the repository
        // receives.
        var resolvedUserName = UserName.Parse(userName);
        
        using var userOpReporter = _reportersFactory
            .CreateUserOperationReporter(resolvedUserName, logLevel: LogLevel.Error);
        
        var userId = (await _usersRepository.TryGetUserByNameAsync(
                resolvedUserName,
                userOpReporter,
                cancellationToken))
            ?.UserIdentity.Id;

        // Whatever the repository yields is stored, including the case where no user was found.
        _usersIdsCache.Set(userName, userId, _usersIdsCacheOptions);

        return userId;
    }

    /// <summary>
    /// A list position is a channel index; channels neither watched nor quad-watched are dropped,
    /// e.g. [None, Watching|Sound, QuadWatching] gives (1, true) and (2, false).
    /// </summary>
    private static IReadOnlyList<ChannelIndexWithAudio> Convert(IReadOnlyList<PlayerFilter> modes)
    {
        return modes.Select((mode, index) =>
            {
                if (!mode.HasFlag(PlayerFilter.Watching) && !mode.HasFlag(PlayerFilter.QuadWatching))
                    return null;

                return new ChannelIndexWithAudio((uint) index, mode.HasFlag(PlayerFilter.Sound));
            })
            .Where(item => item != null)
            .Cast<ChannelIndexWithAudio>()
            .ToList();
    }

    /// <summary>
    /// Same mapping for realtime modes, with SoundWatching deciding the audio flag.
    /// </summary>
    private static List<ChannelIndexWithAudio> Convert(IReadOnlyList<RealtimeFilterChannelMode> modes)
    {
        return modes.Select((mode, index) =>
            {
                if (!mode.HasFlag(RealtimeFilterChannelMode.Watching) &&
                    !mode.HasFlag(RealtimeFilterChannelMode.QuadWatching))
                    return null;

                return new ChannelIndexWithAudio((uint) index, mode.HasFlag(RealtimeFilterChannelMode.SoundWatching));
            })
            .Where(item => item != null)
            .Cast<ChannelIndexWithAudio>()
            .ToList();
    }

    private void OnServerConnected(IConnectedVideoServersWatcher sender, UplinkedServer server)
    {
        // When the server id already has a subscription, the update delegate returns it unchanged,
        // so a repeated connect does not attach the handlers again.
        _subscriptions.AddOrUpdate(server.Inn,
            _ => new DisposableToken<UplinkedServer>(server,
                s =>
                {
                    // Both the UserAction and LogMessage events of the server feed the same
                    // handler.
                    s.UserAction += OnUserAction;
                    s.LogMessage += OnUserAction;
                },
                s =>
                {
                    s.UserAction -= OnUserAction;
                    s.LogMessage -= OnUserAction;
                }),
            (_, prevSubscription) => prevSubscription);
    }

    private void OnBeforeServerDisconnect(IConnectedServersWatcher<VideoServerId> sender,
        ServerDescription<VideoServerId> desc)
    {
        // Removing before disposing means the handlers are detached once, even if the disconnect
        // event repeats.
        if (!_subscriptions.TryRemove(desc.Id, out var subscription))
            return;

        subscription.Dispose();
    }

    private void OnUserAction(TelreRexServer sender, LogMessage userActionMessage)
    {
        // The cast assumes the sender is an UplinkedServer; any other sender type throws here.
        var serverId = ((UplinkedServer)sender).Inn;
        
        // While the cached licensing flag is off, messages are discarded; TryWrite also returns
        // false without queuing once the channel is full or completed.
        if (GuardantService.Instance.UserActionsLoggingCachedValue)
            _channel.Writer.TryWrite(new Entry(serverId, userActionMessage));
    }

    /// <summary>
    /// Pairs a queued log message with the server it came from.
    /// </summary>
    private sealed record Entry(
        VideoServerId ServerId,
        LogMessage LogMessage);
}
