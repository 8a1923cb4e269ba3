/*
 * Wraps another IStorage and exposes its whole storage surface by forwarding each member to Imp:
 * video and analytics server configuration, channel reserving, event handling, roles, user actions
 * and users. Most lookups and configuration changes are handed to the ThrottleAsync extension on
 * one shared SemaphoreSlim of 40 slots, together with their reporter, a default result and the
 * cancellation token. Writes of reserving records, user actions and events, and cleanup calls, go
 * instead through the private Do helpers. Those helpers take no slot and turn exceptions into
 * reporter calls rather than rethrowing them. Events and Capabilities pass straight through to
 * Imp, a few members answer locally without touching Imp, and derived classes supply InitAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Storage;

/// <summary>
/// Abstract only because InitAsync is left open; every other member forwards to whatever IStorage
/// the constructor received. Explicit interface implementations appear where two repositories
/// combined in IStorage declare members with the same name and parameters. Examples are the video
/// and analytics GetAllAsync, and RemoveOutdated, RemoveByServer and UpdateSettings in both the
/// events history and the user actions repositories.
/// </summary>
public abstract class BaseStorageService :
    IStorage
{
    /// <summary>
    /// Used as both the initial and the maximum count of _throttler, so all 40 slots start free and
    /// a release beyond 40 would make SemaphoreSlim throw SemaphoreFullException.
    /// </summary>
    private const int MaxParallelRequests = 40;

    /// <summary>
    /// The wrapped storage that does the real work. It is set once in the constructor with no
    /// setter afterwards, and private protected makes it reachable from derived classes in this
    /// assembly only.
    /// </summary>
    private protected IStorage Imp { get; }

    /// <summary>
    /// One instance is shared by every throttled member in every region, so the 40-slot limit
    /// covers video, analytics, reserving, events, roles and users together rather than each
    /// repository separately. Calls routed through Do never touch it.
    /// </summary>
    private readonly SemaphoreSlim _throttler = new(MaxParallelRequests, MaxParallelRequests);

    /// <summary>
    /// Private protected, so only derived classes in this assembly can construct one. The argument
    /// is stored as given, with no null check in this class.
    /// </summary>
    private protected BaseStorageService(IStorage imp)
    {
        Imp = imp;
    }

    #region Base

    /// <summary>
    /// Nothing in this class calls it, so any preparation Imp needs before use has to happen in the
    /// derived implementation or in its caller.
    /// </summary>
    public abstract Task InitAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Disposes only the semaphore; Imp is not disposed here, so whoever created the wrapped
    /// storage keeps that responsibility. A throttled member called after this would hand
    /// ThrottleAsync a disposed SemaphoreSlim.
    /// </summary>
    public void Dispose()
    {
        _throttler.Dispose();
    }

    /// <summary>
    /// Runs a result-less operation without throttling and never lets the returned task fault. A
    /// cancellation goes to reporter.OperationCanceled() and any other exception to
    /// reporter.UnknownError; this includes TaskCanceledException, since it derives from
    /// OperationCanceledException. The task then completes normally, so callers can learn of a
    /// failure only through the reporter.
    /// </summary>
    private async Task Do(Func<Task> func, ICommonReporter reporter)
    {
        try
        {
            // Awaiting inside the try is what brings exceptions from the returned task into these
            // catch blocks, along with any thrown synchronously by func itself. Returning the task
            // without awaiting would let them escape to the caller.
            await func();
        }
        catch (OperationCanceledException ex)
        {
            // Must stay before the general catch, since C# rejects a broader catch placed ahead of
            // a narrower one. Keeping it separate is what lets cancellation be reported
            // differently from real errors.
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }
    }

    /// <summary>
    /// Same handling as the result-less form, but yields a value: what func produced on success,
    /// otherwise defaultValue once the reporter has been told. Example: TryAddNotification passes
    /// false, so an insert that throws IOException calls UnknownError and the task completes with
    /// false instead of faulting.
    /// </summary>
    private async Task<T> Do<T>(Func<Task<T>> func, T defaultValue, ICommonReporter reporter)
    {
        try
        {
            return await func();
        }
        catch (OperationCanceledException ex)
        {
            reporter.OperationCanceled();
        }
        catch (Exception ex)
        {
            reporter.UnknownError(ex);
        }

        // Reached only when one of the catch blocks ran, because the try block returns directly on
        // success.
        return defaultValue;
    }

    #endregion

    #region Video servers config

    /// <summary>
    /// Subscribing here attaches the handler directly to Imp's event, so Imp holds the handler list
    /// and invokes it itself. Removing must pass the same delegate to detach it there. The cast
    /// picks the video-server repository, because the analytics repository declares an event with
    /// the same name.
    /// </summary>
    event Action<VideoServerId, VideoServerConfiguration> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerAdded
    {
        add => ((IVideoServersConfigurationRepository)Imp).ServerAdded += value;
        remove => ((IVideoServersConfigurationRepository)Imp).ServerAdded -= value;
    }

    /// <summary>
    /// Handlers get the server id plus two configurations. Which one is the previous state is
    /// decided by Imp when it raises the event, not here.
    /// </summary>
    event Action<VideoServerId, VideoServerConfiguration, VideoServerConfiguration> IServersConfigurationRepository<VideoServerId,
        VideoServerConfiguration, VideoServerIdentity>.ServerUpdated
    {
        add => ((IVideoServersConfigurationRepository)Imp).ServerUpdated += value;
        remove => ((IVideoServersConfigurationRepository)Imp).ServerUpdated -= value;
    }

    /// <summary>
    /// Forwarded to Imp's video repository like ServerAdded; handlers receive only the id.
    /// </summary>
    event Action<VideoServerId> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerRemoved
    {
        add => ((IVideoServersConfigurationRepository)Imp).ServerRemoved += value;
        remove => ((IVideoServersConfigurationRepository)Imp).ServerRemoved -= value;
    }

    /// <summary>
    /// Read from Imp on every access, so it reports whatever Imp returns at that moment; nothing is
    /// cached in this class.
    /// </summary>
    RepositoryCapabilities IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.Capabilities =>
        ((IVideoServersConfigurationRepository)Imp).Capabilities;

    /// <summary>
    /// Public for video servers while the analytics GetAllAsync is explicit; the cast inside
    /// chooses the video overload on Imp. Null is the default result handed to ThrottleAsync.
    /// </summary>
    public Task<IReadOnlyList<VideoServerIdentity>> GetAllAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        // Imp is not called directly here: the lambda captures the reporter and token and is
        // handed to ThrottleAsync, which decides when it runs.
        return _throttler.ThrottleAsync(() => ((IVideoServersConfigurationRepository)Imp).GetAllAsync(reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// From here on the video members call Imp without a cast, because the VideoServerId parameter
    /// already selects the video overload.
    /// </summary>
    public Task<VideoServerConfiguration> TryGetServerConfigurationAsync(VideoServerId serverId,
        IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetServerConfigurationAsync(serverId, reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// Operations that return bool pass false as the default given to ThrottleAsync, while lookups
    /// returning an object pass null.
    /// </summary>
    public Task<bool> TryAddServerConfigurationAsync(
        VideoServerConfiguration cfg, IAddConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddServerConfigurationAsync(cfg, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    /// <summary>
    /// Both ids are captured by the lambda and forwarded in the same order. This overload is chosen
    /// over the analytics one purely by the VideoServerId parameter types.
    /// </summary>
    public Task<bool> TryUpdateIdAsync(
        VideoServerId oldServerId, VideoServerId newServerId, IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateIdAsync(oldServerId, newServerId, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    /// <summary>
    /// The key array is forwarded as the same reference; this layer makes no copy and does not
    /// check its length or content.
    /// </summary>
    public Task<bool> TryUpdatePublicKeyAsync(VideoServerId serverId, byte[] publicKey,
        IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdatePublicKeyAsync(serverId, publicKey, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    /// <summary>
    /// The password string is passed on as given; this layer applies no null, empty or format
    /// checks.
    /// </summary>
    public Task<bool> TryUpdatePasswordAsync(
        VideoServerId serverId, string password, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdatePasswordAsync(serverId, password, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    /// <summary>
    /// Forwarded unchanged with false as the default result.
    /// </summary>
    public Task<bool> TryUpdateLastKnownTitleAsync(
        VideoServerId serverId, string title, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateLastKnownTitleAsync(serverId, title, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    /// <summary>
    /// Throttled like the other configuration changes; the result is whatever Imp's removal
    /// returns.
    /// </summary>
    public Task<bool> TryRemoveServerConfigurationAsync(VideoServerId
            serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryRemoveServerConfigurationAsync(serverId, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    #endregion

    #region Analytics servers config

    /// <summary>
    /// Mirror of the video ServerAdded. The cast to the analytics repository makes the handler land
    /// on Imp's analytics event rather than the video one.
    /// </summary>
    event Action<AnalyticsServerId, AnalyticsServerConfiguration>
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.ServerAdded
    {
        add => ((IAnalyticsServersConfigurationRepository)Imp).ServerAdded += value;
        remove => ((IAnalyticsServersConfigurationRepository)Imp).ServerAdded -= value;
    }

    /// <summary>
    /// Handlers get the analytics id and two configurations, supplied by Imp when it raises the
    /// event.
    /// </summary>
    event Action<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerConfiguration>
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration,
        AnalyticsServerIdentity>.ServerUpdated
    {
        add => ((IAnalyticsServersConfigurationRepository)Imp).ServerUpdated += value;
        remove => ((IAnalyticsServersConfigurationRepository)Imp).ServerUpdated -= value;
    }

    /// <summary>
    /// Forwarded to Imp's analytics repository; handlers receive only the id.
    /// </summary>
    event Action<AnalyticsServerId>
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.ServerRemoved
    {
        add => ((IAnalyticsServersConfigurationRepository)Imp).ServerRemoved += value;
        remove => ((IAnalyticsServersConfigurationRepository)Imp).ServerRemoved -= value;
    }

    /// <summary>
    /// Read live from Imp's analytics repository on each access, separate from the video
    /// Capabilities.
    /// </summary>
    RepositoryCapabilities IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.Capabilities =>
        ((IAnalyticsServersConfigurationRepository)Imp).Capabilities;

    /// <summary>
    /// Explicit because the public video GetAllAsync has the same parameter list and differs only
    /// in return type, which C# cannot overload on. Callers must go through the analytics
    /// repository interface to reach this one.
    /// </summary>
    Task<IReadOnlyList<AnalyticsServerIdentity>>
        IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.GetAllAsync(IRepositoryReporter reporter
            ,
            CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => ((IAnalyticsServersConfigurationRepository)Imp).GetAllAsync(reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// Overload of the video TryUpdateIdAsync distinguished by the AnalyticsServerId parameters,
    /// which also select the analytics overload on Imp.
    /// </summary>
    public Task<bool> TryUpdateIdAsync(AnalyticsServerId oldServerId, AnalyticsServerId newServerId,
        IUpdateIdOnExistingConfigurationReporter
            reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateIdAsync(oldServerId, newServerId, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Forwards the password unchanged, with false as the default result.
    /// </summary>
    public Task<bool> TryUpdatePasswordAsync(AnalyticsServerId serverId, string password, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdatePasswordAsync(serverId, password, reporter, cancellationToken), reporter,
            false, cancellationToken);
    }

    /// <summary>
    /// Only the analytics side updates a server address here; the video region updates a public key
    /// instead.
    /// </summary>
    public Task<bool> TryUpdateUriAsync(AnalyticsServerId serverId, ServerAddress uri, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateUriAsync(serverId, uri, reporter, cancellationToken), reporter,
            false, cancellationToken);
    }

    /// <summary>
    /// Null is the default configuration handed to ThrottleAsync.
    /// </summary>
    public Task<AnalyticsServerConfiguration> TryGetServerConfigurationAsync(
            AnalyticsServerId serverId,
            IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetServerConfigurationAsync(serverId, reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// The configuration object is forwarded as the same reference.
    /// </summary>
    public Task<bool> TryAddServerConfigurationAsync(
            AnalyticsServerConfiguration cfg, IAddConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddServerConfigurationAsync(cfg, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    /// <summary>
    /// Same shape as the video title update, selected by the AnalyticsServerId parameter.
    /// </summary>
    public Task<bool> TryUpdateLastKnownTitleAsync(AnalyticsServerId serverId, string title, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateLastKnownTitleAsync(serverId, title, reporter, cancellationToken), reporter,
            false, cancellationToken);
    }

    /// <summary>
    /// Throttled removal; false is the default result.
    /// </summary>
    public Task<bool>
        TryRemoveServerConfigurationAsync(AnalyticsServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryRemoveServerConfigurationAsync(serverId, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    #endregion

    #region Channels Reserving config

    /// <summary>
    /// Forwarded to Imp; handlers receive the list of reserving channel ids exactly as Imp raises
    /// it.
    /// </summary>
    public event Action<IReadOnlyList<ChannelId<VideoServerId>>> ReservingChannelsChanged
    {
        add => Imp.ReservingChannelsChanged += value;
        remove => Imp.ReservingChannelsChanged -= value;
    }

    /// <summary>
    /// Forwarded to Imp; handlers receive the backup server ids from Imp.
    /// </summary>
    public event Action<IReadOnlyList<VideoServerId>> BackupServersChanged
    {
        add => Imp.BackupServersChanged += value;
        remove => Imp.BackupServersChanged -= value;
    }

    /// <summary>
    /// List reads pass Array.Empty as the default rather than null. The default given for these
    /// calls is an empty shared array.
    /// </summary>
    public Task<IReadOnlyList<ReservingChannelDescription>> GetReservingChannelsDescriptionsAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.GetReservingChannelsDescriptionsAsync(reporter, cancellationToken), reporter,
            Array.Empty<ReservingChannelDescription>(), cancellationToken);
    }

    /// <summary>
    /// Same as the parameterless overload, but asks Imp for the descriptions of one video server.
    /// </summary>
    public Task<IReadOnlyList<ReservingChannelDescription>> GetReservingChannelsDescriptionsAsync(VideoServerId videoServerId,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.GetReservingChannelsDescriptionsAsync(videoServerId, reporter, cancellationToken), reporter,
            Array.Empty<ReservingChannelDescription>(), cancellationToken);
    }

    /// <summary>
    /// Uses the ThrottleAsync form with no default value, because the operation returns no result.
    /// </summary>
    public Task UpdateReservingChannelsDescriptionsAsync(IReadOnlyList<ReservingChannelDescription> reservingChannelsDescriptions,
        IServersOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.UpdateReservingChannelsDescriptionsAsync(reservingChannelsDescriptions, reporter,
            cancellationToken), reporter, cancellationToken);
    }

    #endregion

    #region Channels Reserving state

    /// <summary>
    /// Throttled read with an empty array as the default state.
    /// </summary>
    public Task<IReadOnlyList<ChannelReplacement>> ReadStateAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.ReadStateAsync(reporter, cancellationToken), reporter, Array.Empty<ChannelReplacement>(),
            cancellationToken);
    }

    /// <summary>
    /// Unlike ReadStateAsync, the write is not throttled: Do calls Imp at once without taking a
    /// slot, so state writes proceed even while 40 throttled calls are in flight. Failures are
    /// reported rather than thrown.
    /// </summary>
    public Task WriteStateAsync(IReadOnlyList<ChannelReplacement> state, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteStateAsync(state, reporter, cancellationToken), reporter);
    }

    #endregion

    #region Channels Reserving history

    /// <summary>
    /// Unfiltered history read; an empty array is the default.
    /// </summary>
    public Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.ReadHistoryAsync(reporter, cancellationToken), reporter,
            Array.Empty<ChannelReservingRecord>(), cancellationToken);
    }

    /// <summary>
    /// Channel indexes, time range and the server's current time are forwarded untouched. Any
    /// interpretation of them, including an empty index list, is left to Imp.
    /// </summary>
    public Task<IReadOnlyList<ChannelReservingRecord>> ReadHistoryAsync(VideoServerId serverId, IReadOnlyList<uint> channelsIndexes,
        TimeRange timeRange, DateTime serverCurrentTime, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.ReadHistoryAsync(serverId, channelsIndexes, timeRange, serverCurrentTime, reporter,
            cancellationToken), reporter, Array.Empty<ChannelReservingRecord>(), cancellationToken);
    }

    /// <summary>
    /// Like the ranged read, but with a single point in time; all arguments are passed on
    /// unchanged.
    /// </summary>
    public Task<IReadOnlyList<ChannelReservingRecord>> ReadNearbyHistoryAsync(VideoServerId serverId, IReadOnlyList<uint> channelsIndexes,
        DateTime time, DateTime serverCurrentTime, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.ReadNearbyHistoryAsync(serverId, channelsIndexes, time, serverCurrentTime, reporter,
            cancellationToken), reporter, Array.Empty<ChannelReservingRecord>(), cancellationToken);
    }

    /// <summary>
    /// Takes an ICommonReporter rather than IRepositoryReporter; the default result is an empty
    /// array.
    /// </summary>
    public Task<IReadOnlyList<DaysOfChannelHistory>> ReadDaysHistoryAsync(VideoServerId serverId, IReadOnlyList<uint> channelsIndexes, DateTime serverCurrentTime,
        ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.ReadDaysHistoryAsync(serverId, channelsIndexes, serverCurrentTime, reporter, cancellationToken),
            reporter, Array.Empty<DaysOfChannelHistory>(), cancellationToken);
    }

    /// <summary>
    /// Record writes go through Do like state writes. They are not throttled, and any exception
    /// becomes a reporter call while the task completes normally.
    /// </summary>
    public Task StartReservingRecordAsync(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel,
        DateTime reservedServerTime, DateTime backupServerTime, DateTime ownTime, ICommonReporter reporter,
        CancellationToken cancellationToken)
    {
        return Do(
            () => Imp.StartReservingRecordAsync(reservedChannel, backupChannel, reservedServerTime, backupServerTime, ownTime, reporter,
                cancellationToken), reporter);
    }

    /// <summary>
    /// The reporter is an IChannelReservingReporter handed to Do, which takes ICommonReporter, so
    /// that interface must be convertible to ICommonReporter for this to compile.
    /// </summary>
    public Task EndReservingRecordAsync(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel, DateTime ownTime,
        IChannelReservingReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.EndReservingRecordAsync(reservedChannel, backupChannel, ownTime, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Unthrottled cleanup through Do; trimTime is forwarded unchanged.
    /// </summary>
    public Task TrimAsync(VideoServerId serverId, DateTime trimTime, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.TrimAsync(serverId, trimTime, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Unthrottled through Do, with errors reported instead of thrown.
    /// </summary>
    public Task RemoveBackupsAsync(VideoServerId serverId, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.RemoveBackupsAsync(serverId, reporter, cancellationToken), reporter);
    }

    #endregion

    #region Channels Reserving VideoServers

    /// <summary>
    /// Throttled read; an empty array is the default.
    /// </summary>
    public Task<IReadOnlyList<VideoServerIdentity>> GetBackupVideoServersAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.GetBackupVideoServersAsync(reporter, cancellationToken), reporter,
            Array.Empty<VideoServerIdentity>(), cancellationToken);
    }

    /// <summary>
    /// Same pattern as GetBackupVideoServersAsync, with its own call on Imp.
    /// </summary>
    public Task<IReadOnlyList<VideoServerIdentity>> GetReservableVideoServersAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.GetReservableVideoServersAsync(reporter, cancellationToken), reporter,
            Array.Empty<VideoServerIdentity>(), cancellationToken);
    }

    /// <summary>
    /// Same pattern again, with an empty array as the default.
    /// </summary>
    public Task<IReadOnlyList<VideoServerIdentity>> GetBackupableVideoServersAsync(IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.GetBackupableVideoServersAsync(reporter, cancellationToken), reporter,
            Array.Empty<VideoServerIdentity>(), cancellationToken);
    }

    /// <summary>
    /// Has no Async suffix but returns a task. It is throttled like the other configuration
    /// updates, using the ThrottleAsync form with no default.
    /// </summary>
    public Task UpdateBackupVideoServers(IReadOnlyList<VideoServerId> backupVideoServers, IChannelReservingConfigReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.UpdateBackupVideoServers(backupVideoServers, reporter, cancellationToken), reporter,
            cancellationToken);
    }

    #endregion


    #region Events handling config

    /// <summary>
    /// Explicit because IUserActionsRepository declares RemoveOutdated with the same signature; the
    /// cast routes this one to Imp's events-history implementation. It runs through Do, so it is
    /// unthrottled.
    /// </summary>
    Task IEventsHandlingHistoryStorage.RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => ((IEventsHandlingHistoryStorage)Imp).RemoveOutdated(now, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Explicit for the same reason as RemoveOutdated; the cast selects the events-history removal
    /// on Imp.
    /// </summary>
    Task IEventsHandlingHistoryStorage.RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => ((IEventsHandlingHistoryStorage)Imp).RemoveByServer(serverId, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Forwarded to Imp; handlers take no arguments.
    /// </summary>
    public event Action ConfigGroupRolesChanged
    {
        add => Imp.ConfigGroupRolesChanged += value;
        remove => Imp.ConfigGroupRolesChanged -= value;
    }

    /// <summary>
    /// Forwarded to Imp like ConfigGroupRolesChanged.
    /// </summary>
    public event Action ConfigGroupTriggersChanged
    {
        add => Imp.ConfigGroupTriggersChanged += value;
        remove => Imp.ConfigGroupTriggersChanged -= value;
    }

    /// <summary>
    /// Null is the default configuration handed to ThrottleAsync.
    /// </summary>
    public Task<Domain.EventsHandling.Config> TryGetEventsHandlingConfigAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetEventsHandlingConfigAsync(reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Returns a list, but passes null as the default rather than an empty array, unlike the
    /// reserving reads.
    /// </summary>
    public Task<IReadOnlyList<ConfigGroupIdentity>> TryGetGroupsNamesAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetGroupsNamesAsync(reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Throttled group lookup with null as the default.
    /// </summary>
    public Task<ConfigGroup> TryGetGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetGroupAsync(groupId, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// The name is forwarded as given; null is the default group.
    /// </summary>
    public Task<ConfigGroup> TryAddGroupAsync(string name, IAddConfigGroupReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddGroupAsync(name, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Result is a group identity from Imp, with null as the default.
    /// </summary>
    public Task<ConfigGroupIdentity> TryUpdateGroupAsync(ConfigGroupId groupId, string name, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateGroupAsync(groupId, name, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Throttled removal with false as the default.
    /// </summary>
    public Task<bool> TryRemoveGroupAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryRemoveGroupAsync(groupId, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Null, not an empty list, is the default.
    /// </summary>
    public Task<IReadOnlyList<RoleEntry>> TryGetGroupRolesAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetGroupRolesAsync(groupId, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// The request object is forwarded as the same reference.
    /// </summary>
    public Task<RoleEntry> TryAddRoleToGroupAsync(AddRoleEntryRequest request, IAddRoleEntryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddRoleToGroupAsync(request, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Throttled update with null as the default.
    /// </summary>
    public Task<RoleEntry> TryUpdateRoleInGroupAsync(UpdateRoleEntryRequest request, IRoleEntryOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateRoleInGroupAsync(request, reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// Both ids are forwarded; false is the default.
    /// </summary>
    public Task<bool> TryRemoveRoleFromGroupAsync(ConfigGroupId groupId, RoleId roleId, IRoleEntryOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryRemoveRoleFromGroupAsync(groupId, roleId, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Throttled read; null is the default list.
    /// </summary>
    public Task<IReadOnlyList<Trigger>> TryGetGroupTriggersAsync(ConfigGroupId groupId, IConfigGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetGroupTriggersAsync(groupId, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Looked up by trigger id alone, without a group id.
    /// </summary>
    public Task<Trigger> TryGetGroupTriggerAsync(TriggerId triggerId, ITriggerOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetGroupTriggerAsync(triggerId, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Group id and request are forwarded together to Imp.
    /// </summary>
    public Task<AnalyticsEventTrigger> TryAddTriggerToGroupAsync(ConfigGroupId groupId, AddAnalyticsEventTriggerRequest request,
        IAddTriggerReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddTriggerToGroupAsync(groupId, request, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Throttled update; null is the default trigger.
    /// </summary>
    public Task<AnalyticsEventTrigger> TryUpdateTriggerAsync(TriggerId triggerId, UpdateAnalyticsEventTriggerRequest request,
        ITriggerOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateTriggerAsync(triggerId, request, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Removal needs both group and trigger ids; false is the default.
    /// </summary>
    public Task<bool> TryRemoveAnalyticsTriggerFromGroupAsync(ConfigGroupId groupId, TriggerId triggerId, ITriggerOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryRemoveAnalyticsTriggerFromGroupAsync(groupId, triggerId, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Null is the default list, as with the other Try reads in this region.
    /// </summary>
    public Task<IReadOnlyList<TriggerIdentity>> TryGetAllTriggersAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetAllTriggersAsync(reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Null is the default list of names.
    /// </summary>
    public Task<IReadOnlyList<ToDoListIdentity>> TryGetToDoListsNamesAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetToDoListsNamesAsync(reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Throttled lookup of one list by id.
    /// </summary>
    public Task<ToDoList> TryGetToDoListAsync(ToDoListId toDoListId, IToDoListReadOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetToDoListAsync(toDoListId, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Name and actions are forwarded as given; this layer does not check for an empty actions
    /// list.
    /// </summary>
    public Task<ToDoList> TryAddToDoListAsync(string name, IReadOnlyList<string> actions, IToDoListWriteOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddToDoListAsync(name, actions, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Same forwarding as the add, plus the id of the list to change.
    /// </summary>
    public Task<ToDoList> TryUpdateToDoListAsync(ToDoListId toDoListId, string name, IReadOnlyList<string> actions,
        IToDoListWriteOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateToDoListAsync(toDoListId, name, actions, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Throttled removal with false as the default.
    /// </summary>
    public Task<bool> TryRemoveToDoListAsync(ToDoListId toDoListId, IRemoveToDoListReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryRemoveToDoListAsync(toDoListId, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Runs through Do, so it is unthrottled and never faults; failures go to the reporter.
    /// </summary>
    public Task ProcessMarkedAsRemoved(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.ProcessMarkedAsRemoved(reporter, cancellationToken), reporter);
    }

    #endregion

    #region Events handling history

    /// <summary>
    /// Unthrottled: Do's generic form completes with null for the description when Imp throws,
    /// after reporting the error. The @ prefix is needed because event is a C# keyword.
    /// </summary>
    public Task<EventFullDescription> TryAddEvent(DateTime now, AnalyticsEvent<AnalyticsServerId> @event, Trigger trigger, TimeSpan? escalateTime,
        string channelName, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.TryAddEvent(now, @event, trigger, escalateTime, channelName, reporter, cancellationToken), null, reporter);
    }

    /// <summary>
    /// Explicit because IUserActionsRepository declares UpdateSettings(TimeSpan) too. It runs
    /// synchronously on Imp with no throttle and no Do wrapper, so an exception from Imp reaches
    /// the caller.
    /// </summary>
    void IEventsHandlingHistoryStorage.UpdateSettings(TimeSpan archiveDepth)
    {
        ((IEventsHandlingHistoryStorage)Imp).UpdateSettings(archiveDepth);
    }

    /// <summary>
    /// Unthrottled through Do; false is the result when Imp throws.
    /// </summary>
    public Task<bool> TryAddNotification(HandlingEventNotification notification,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.TryAddNotification(notification, reporter, cancellationToken), false, reporter);
    }

    /// <summary>
    /// Throttled event lookup with null as the default.
    /// </summary>
    public Task<HandlingEventHistoryBase> TryGetEvent(HandlingEventId eventId, IEventsHandlingHistoryReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetEvent(eventId, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// The filter callback is forwarded, not invoked here; Imp decides whether and when to call it
    /// with a builder.
    /// </summary>
    public Task<IReadOnlyList<HandlingEventHistoryBase>> TryGetHistoryAsync(Action<IHandlingEventsFilterBuilder> tryBuildFilter,
        IQueryBuilderReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetHistoryAsync(tryBuildFilter, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// The count is passed on as is, with no check here for zero.
    /// </summary>
    public Task<IReadOnlyList<HandlingEventHistoryBase>> TryGetInitialHistoryAsync(uint count, IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetInitialHistoryAsync(count, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    #endregion

    #region User roles config

    /// <summary>
    /// Forwarded to Imp; handlers receive the removed role's identity.
    /// </summary>
    public event Action<RoleIdentity> RoleRemoved
    {
        add => Imp.RoleRemoved += value;
        remove => Imp.RoleRemoved -= value;
    }

    /// <summary>
    /// Forwarded to Imp; handlers receive the changed graph entry.
    /// </summary>
    public event Action<RoleGraphEntry> RoleRelationsChanged
    {
        add => Imp.RoleRelationsChanged += value;
        remove => Imp.RoleRelationsChanged -= value;
    }

    /// <summary>
    /// Forwarded to Imp like the other role events.
    /// </summary>
    public event Action<RoleDescription> RolePropertiesChanged
    {
        add => Imp.RolePropertiesChanged += value;
        remove => Imp.RolePropertiesChanged -= value;
    }

    /// <summary>
    /// Forwarded to Imp; handlers receive the role's local security.
    /// </summary>
    public event Action<RoleLocalSecurity> RoleLocalSecurityChanged
    {
        add => Imp.RoleLocalSecurityChanged += value;
        remove => Imp.RoleLocalSecurityChanged -= value;
    }

    /// <summary>
    /// Uses a custom delegate type, still forwarded straight to Imp.
    /// </summary>
    public event VideoServerPermissionsChangedHandler VideoServerPermissionsChanged
    {
        add => Imp.VideoServerPermissionsChanged += value;
        remove => Imp.VideoServerPermissionsChanged -= value;
    }

    /// <summary>
    /// Analytics counterpart of VideoServerPermissionsChanged, forwarded to Imp.
    /// </summary>
    public event AnalyticsServerPermissionsChangedHandler AnalyticsServerPermissionsChanged
    {
        add => Imp.AnalyticsServerPermissionsChanged += value;
        remove => Imp.AnalyticsServerPermissionsChanged -= value;
    }

    /// <summary>
    /// Both accessors are empty: a handler added through IRolesRepository is stored nowhere, so it
    /// is never invoked, and removing it does nothing. Unlike the other events here, this one is
    /// not forwarded to Imp.
    /// </summary>
    event Action IRolesRepository.CacheUpdated
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Read live from Imp through the roles repository interface.
    /// </summary>
    RolesRepositoryCapabilities IRolesRepository.Capabilities => ((IRolesRepository)Imp).Capabilities;


    /// <summary>
    /// Throttled add; null is the default identity.
    /// </summary>
    public Task<RoleIdentity> TryAddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddRoleAsync(name, reporter, cancellationToken), reporter, null, cancellationToken);
    }

    /// <summary>
    /// Relations are forwarded as given; false is the default.
    /// </summary>
    public Task<bool> TryUpdateRoleRelationsAsync(RoleId roleId, RoleRelations relations, IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateRoleRelationsAsync(roleId, relations, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Throttled property update with false as the default.
    /// </summary>
    public Task<bool> TryUpdateRolePropertiesAsync(RoleId roleId, RolePropertiesUpdateRequest properties, ICreateOrUpdateRoleReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateRolePropertiesAsync(roleId, properties, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Throttled delete with false as the default.
    /// </summary>
    public Task<bool> TryDeleteRoleAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryDeleteRoleAsync(roleId, reporter, cancellationToken), reporter, false, cancellationToken);
    }

    /// <summary>
    /// The filter may be null and is passed on unchanged; an empty array is the default.
    /// </summary>
    public Task<IReadOnlyList<RoleDescription>> GetRolesAsync(string? filter, IRolesOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.GetRolesAsync(filter, reporter, cancellationToken), reporter, Array.Empty<RoleDescription>(),
            cancellationToken);
    }

    /// <summary>
    /// Null is the default when no role is returned.
    /// </summary>
    public Task<RoleDescription?> TryGetRoleAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetRoleAsync(roleId, reporter, cancellationToken), reporter, null, cancellationToken);
    }

    /// <summary>
    /// Null, not an empty dictionary, is the default.
    /// </summary>
    public Task<IDictionary<RoleId, string>?> TryGetRolesNamesAsync(IReadOnlyList<RoleId> rolesIds, IRolesOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetRolesNamesAsync(rolesIds, reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// Throttled read of the role's graph entry; null is the default.
    /// </summary>
    public Task<RoleGraphEntry?> TryGetRoleFullInfoAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetRoleFullInfoAsync(roleId, reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// Throttled read of the user's direct roles; null is the default.
    /// </summary>
    public Task<IReadOnlyList<RoleDescription>?> TryGetDirectRolesForUserAsync(UserId userId, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetDirectRolesForUserAsync(userId, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Null is the default list of servers.
    /// </summary>
    public Task<IReadOnlyList<VideoServerId>?> TryGetVideoServersAsync(RoleId roleId, IRoleOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetVideoServersAsync(roleId, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// Video overload, selected by the VideoServerId parameter.
    /// </summary>
    public Task<ServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetServerPermissionsAsync(roleId, serverId, reporter, cancellationToken),
            reporter, null, cancellationToken);
    }

    /// <summary>
    /// getNewPermissions is passed through without being called here; Imp receives the delegate and
    /// decides when to compute the new permissions.
    /// </summary>
    public Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        Func<IServerPermissions?, ServerPermissions> getNewPermissions, IServerPermissionsOperationReporter<VideoServerId> reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(
            () => Imp.TryAddOrUpdateServerPermissionsAsync(roleId, serverId, getNewPermissions, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Throttled delete with false as the default.
    /// </summary>
    public Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryDeleteServerPermissionsAsync(roleId, serverId, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Returns the role ids Imp reports as affected, or an empty array as the default.
    /// </summary>
    public Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(VideoServerId serverId, IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.RemoveServerForAllRolesAsync(serverId, reporter, cancellationToken), reporter,
            Array.Empty<RoleId>(), cancellationToken);
    }

    /// <summary>
    /// Null is the default list of analytics servers.
    /// </summary>
    public Task<IReadOnlyList<AnalyticsServerId>?> TryGetAnalyticsServersAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetAnalyticsServersAsync(roleId, reporter, cancellationToken), reporter,
            null, cancellationToken);
    }

    /// <summary>
    /// The typed default(AnalyticsServerPermissions?) is null whether the type is a class or a
    /// struct, matching the null default of the video overload.
    /// </summary>
    public Task<AnalyticsServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetServerPermissionsAsync(roleId, serverId, reporter, cancellationToken),
            reporter, default(AnalyticsServerPermissions?), cancellationToken);
    }

    /// <summary>
    /// Analytics overload; the delegate takes and returns AnalyticsServerPermissions rather than
    /// the video interface type.
    /// </summary>
    public Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        Func<AnalyticsServerPermissions?, AnalyticsServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddOrUpdateServerPermissionsAsync(roleId, serverId, getNewPermissions, reporter,
            cancellationToken), reporter, false, cancellationToken);
    }

    /// <summary>
    /// Analytics counterpart of the video delete, with false as the default.
    /// </summary>
    public Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryDeleteServerPermissionsAsync(roleId, serverId, reporter, cancellationToken),
            reporter, false, cancellationToken);
    }

    /// <summary>
    /// Analytics overload of RemoveServerForAllRolesAsync with an empty array as the default.
    /// </summary>
    public Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(AnalyticsServerId serverId, IRepositoryReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.RemoveServerForAllRolesAsync(serverId, reporter, cancellationToken), reporter,
            Array.Empty<RoleId>(), cancellationToken);
    }

    #endregion

    #region User actions log

    /// <summary>
    /// Explicit because the events-history storage declares the same UpdateSettings(TimeSpan). It
    /// runs synchronously on Imp with no throttling and no exception handling.
    /// </summary>
    void IUserActionsRepository.UpdateSettings(TimeSpan archiveDepth)
    {
        ((IUserActionsRepository)Imp).UpdateSettings(archiveDepth);
    }

    /// <summary>
    /// The cast routes this to the user actions implementation on Imp; it runs through Do, so it is
    /// unthrottled.
    /// </summary>
    Task IUserActionsRepository.RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => ((IUserActionsRepository)Imp).RemoveOutdated(now, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Same routing as RemoveOutdated, but for removal by server.
    /// </summary>
    Task IUserActionsRepository.RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => ((IUserActionsRepository)Imp).RemoveByServer(serverId, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Its parameter list differs from the video GetAllAsync, so this is an ordinary public
    /// overload. The filter callback is passed to Imp without being invoked here.
    /// </summary>
    public Task<IReadOnlyList<UserAction>> GetAllAsync(Action<IUserActionsFilterBuilder> tryBuildFilter, IQueryBuilderReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.GetAllAsync(tryBuildFilter, reporter, cancellationToken),
            reporter, Array.Empty<UserAction>(), cancellationToken);
    }

    /// <summary>
    /// Every WriteAsync overload goes through Do: writes are unthrottled and never fault, and
    /// failures reach the reporter instead.
    /// </summary>
    public Task WriteAsync(UserFailedToLoginAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// The action's static type picks the matching WriteAsync overload on Imp.
    /// </summary>
    public Task WriteAsync(UserLoggedInAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    public Task WriteAsync(UserLoggedOutAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Same Do-based forwarding as the login and logout writes.
    /// </summary>
    public Task WriteAsync(UserWatchedChannelsInRealtimeAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    public Task WriteAsync(UserWatchedChannelsInArchiveAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Forwarded through Do like the other action writes.
    /// </summary>
    public Task WriteAsync(UserExportedChannelsAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    public Task WriteAsync(UserRotatedCameraAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Forwarded through Do; the action object is passed on unchanged.
    /// </summary>
    public Task WriteAsync(UserSwitchedOutPinAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    public Task WriteAsync(UserGotServersLogAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    public Task WriteAsync(UserRanEventAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    /// <summary>
    /// Last action type in this region, handled like the others.
    /// </summary>
    public Task WriteAsync(UserTookSnapshotAction action, ICommonReporter reporter, CancellationToken cancellationToken)
    {
        return Do(() => Imp.WriteAsync(action, reporter, cancellationToken), reporter);
    }

    #endregion

    #region User profiles

    /// <summary>
    /// Forwarded to Imp through the explicit interface form, so callers must hold an
    /// IUsersRepository to subscribe.
    /// </summary>
    event Action<UserIdentity> IUsersRepository.UserRemoved
    {
        add => Imp.UserRemoved += value;
        remove => Imp.UserRemoved -= value;
    }

    /// <summary>
    /// Forwarded to Imp; handlers receive the updated user description.
    /// </summary>
    event Action<UserDescription> IUsersRepository.UserPropertiesChanged
    {
        add => Imp.UserPropertiesChanged += value;
        remove => Imp.UserPropertiesChanged -= value;
    }

    /// <summary>
    /// Forwarded to Imp; handlers receive the user's local security.
    /// </summary>
    event Action<UserLocalSecurity> IUsersRepository.UserLocalSecurityChanged
    {
        add => Imp.UserLocalSecurityChanged += value;
        remove => Imp.UserLocalSecurityChanged -= value;
    }

    /// <summary>
    /// Read live from Imp through the users repository interface.
    /// </summary>
    UserRepositoryCapabilities IUsersRepository.Capabilities => ((IUsersRepository)Imp).Capabilities;

    /// <summary>
    /// A null groupId is allowed by the signature and passed on. The default is UserTreeNode.Empty
    /// rather than null.
    /// </summary>
    public Task<UserTreeNode> GetTreeItemAsync(UserGroupId? groupId, IUserGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.GetTreeItemAsync(groupId, reporter, cancellationToken), reporter, UserTreeNode.Empty,
            cancellationToken);
    }

    /// <summary>
    /// Throttled lookup by login; null is the default.
    /// </summary>
    public Task<UserDescription?> TryGetUserByNameAsync(UserName login, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetUserByNameAsync(login, reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// Password, group and profile name are forwarded untouched; the signature allows groupId and
    /// profileName to be null.
    /// </summary>
    public Task<UserDescription?> TryAddUserAsync(UserName name, string password, UserGroupId? groupId, string? profileName,
        ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddUserAsync(name, password, groupId, profileName, reporter, cancellationToken), reporter,
            null, cancellationToken);
    }

    /// <summary>
    /// Throttled update with false as the default.
    /// </summary>
    public Task<bool> TryUpdateUserAsync(UserId userId, UserPropertiesUpdateRequest user, ICreateOrUpdateUserReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateUserAsync(userId, user, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    /// <summary>
    /// Throttled delete with false as the default.
    /// </summary>
    public Task<bool> TryDeleteUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryDeleteUserAsync(userId, reporter, cancellationToken), reporter, false, cancellationToken);
    }

    /// <summary>
    /// Authentication passes through the same throttle as every other read, so it competes for the
    /// 40 slots with configuration traffic.
    /// </summary>
    public Task<UserIdentity?> TryAuthenticateAsync(UserName login, string password, IUserOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAuthenticateAsync(login, password, reporter, cancellationToken), reporter,
            null, cancellationToken);
    }

    /// <summary>
    /// A null parentGroupId is allowed and forwarded; null is the default group.
    /// </summary>
    public Task<UserGroupDescription?> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId, ICreateOrUpdateUserGroupReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryAddUserGroupAsync(name, parentGroupId, reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// Throttled update with false as the default.
    /// </summary>
    public Task<bool> TryUpdateUserGroupAsync(UserGroupId userGroupId, UserGroupProperties properties, ICreateOrUpdateUserGroupReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryUpdateUserGroupAsync(userGroupId, properties, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    /// <summary>
    /// Throttled delete with false as the default.
    /// </summary>
    public Task<bool> TryDeleteUserGroupAsync(UserGroupId userGroupId, IDeleteUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryDeleteUserGroupAsync(userGroupId, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    /// <summary>
    /// Completes at once without calling Imp; this class keeps no cache to refresh.
    /// </summary>
    public Task UpdateCacheAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The default is an empty TreeItem array, which satisfies the IEnumerable result type.
    /// </summary>
    public Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, IUserGroupOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.GetUsersByNameAsync(filter, reporter, cancellationToken), reporter,
            Array.Empty<TreeItem<Entity>>(), cancellationToken);
    }

    /// <summary>
    /// Throttled identity lookup with null as the default.
    /// </summary>
    public Task<UserIdentity?> TryGetUserIdentityByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetUserIdentityByIdAsync(userId, reporter, cancellationToken), reporter, null,
            cancellationToken);
    }

    /// <summary>
    /// Throttled lookup of the full description, with null as the default.
    /// </summary>
    public Task<UserDescription?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryGetUserByIdAsync(userId, reporter, cancellationToken), reporter, null, cancellationToken);
    }

    /// <summary>
    /// Does nothing and reports nothing: the list is not inspected and Imp is not called.
    /// </summary>
    public Task CheckConnectedUserStillExist(IReadOnlyList<UserId> connectedUsers, IUsersOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Like CheckConnectedUserStillExist, it completes at once without reading the roles or calling
    /// Imp.
    /// </summary>
    public Task CheckRolesStillExist(IReadOnlyList<RoleIdentity> roles, IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throttled move with false as the default.
    /// </summary>
    public Task<bool> TryMoveUserToGroupAsync(UserId userId, UserGroupId groupId, IMoveUserToGroupReporter reporter,
        CancellationToken cancellationToken)
    {
        return _throttler.ThrottleAsync(() => Imp.TryMoveUserToGroupAsync(userId, groupId, reporter, cancellationToken), reporter, false,
            cancellationToken);
    }

    #endregion
}
