using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Commons;

namespace TelreRex.Enterprise.Services.ChannelsReserving
{
    /// <summary>
    /// Keeps one switch operation per reserved channel, keyed by that channel. The dictionary is
    /// read under a read lock and changed only under a write lock. Config is replaced without the
    /// lock.
    /// </summary>
    public sealed class ChannelsReservingService :
        IChannelsReservingService,
        IDisposable
    {
        /// <summary>
        ///  Service configuration settings
        /// </summary>
        /// <param name="NextTryInterval"> Interval between retry attempts to connect to the reserving channel</param>
        public record Settings(
            TimeSpan NextTryInterval)
        {
            /// <summary>
            /// Default settings values where next try interval is 10 seconds
            /// </summary>
            public static Settings Default { get; } = new Settings(
                NextTryInterval: TimeSpan.FromSeconds(10));
        }
        /// <summary>
        /// Service dependencies collection
        /// </summary>
        /// <param name="Settings"> Service configuration settings </param>
        /// <param name="BackupChannelsMap"> Map of servers that can be used as a replacement for disconnected channels </param>
        /// <param name="ChannelSettingsWatcher"> Settings watcher</param>
        /// <param name="ChannelSettingsReaderWriter"> Settings storage reader/writer </param>
        /// <param name="SwitchingRepository"> Repository of the ongoing switchings </param>
        /// <param name="HistoryWriter"> Writer of the reserving history </param>
        /// <param name="TimesService">  Service providing current time based on specified server configuration </param>
        /// <param name="ReportersFactory"> Report builder factory </param>
        internal record ServiceKit(
            Settings Settings,
            BackupChannelsMap BackupChannelsMap,
            IChannelSettingsWatcher<ChannelSettingsSnapshot> ChannelSettingsWatcher,
            IChannelSettingsReaderWriter<ChannelSettingsSnapshot> ChannelSettingsReaderWriter,
            IChannelsSwitchingRepository SwitchingRepository,
            IChannelsReservingHistoryWriter HistoryWriter,
            ITimesService<VideoServerId> TimesService,
            IReportersFactory ReportersFactory);
        /// <summary>
        /// Dependency container
        /// </summary>
        private ServiceKit Services { get; }
        /// <summary>
        /// Service configuration
        /// </summary>
        private ChannelsReservingConfig Config { get; set; }
        /// <summary>
        /// Disposed flag
        /// </summary>
        private int _disposed = 0;

        /// <summary>
        /// Synchronizes access to the core data
        /// </summary>
        private readonly ReaderWriterLockSlim _syncRoot = new ReaderWriterLockSlim();
        /// <summary>
        /// Creates a read lock disposable token
        /// </summary>
        /// <returns> Disposable read lock token </returns>
        private IDisposable CreateReadLock() =>
            new DisposableToken<ReaderWriterLockSlim>(
                _syncRoot,
                @lock => @lock.EnterReadLock(),
                @lock => @lock.ExitReadLock());

        /// <summary>
        /// Creates a write lock disposable token
        /// </summary>
        /// <returns> Disposable write lock token </returns>
        private IDisposable CreateWriteLock() =>
            new DisposableToken<ReaderWriterLockSlim>(
                _syncRoot,
                @lock => @lock.EnterWriteLock(),
                @lock => @lock.ExitWriteLock());

        /// <summary>
        /// Switching operations collection
        /// </summary>
        private Dictionary<ChannelId<VideoServerId>, SwitchOperation> SwitchOperations { get; }

        /// <summary>
        /// Insatnce constructor
        /// </summary>
        /// <param name="services"> Service dependencies container</param>
        /// <param name="config"> Service configuration </param>
        /// <param name="existingOperations"> Existing switching operations </param>
        private ChannelsReservingService(
            ServiceKit services,
            ChannelsReservingConfig config,
            IReadOnlyList<SwitchOperation> existingOperations)
        {
            Services = services;
            Config = config;
            // ToDictionary throws ArgumentException if two existing operations share the same
            // reserved channel, so the repository must hold at most one reserving per channel.
            SwitchOperations = existingOperations.ToDictionary(op => op.ReservedChannel);
        }
        /// <summary>
        /// Creats a new channels reserving service
        /// </summary>
        /// <param name="settings"> Service configuration settings </param>
        /// <param name="config"> Service configuration </param>
        /// <param name="switchingRepository"> Repository of the ongoing switchings </param>
        /// <param name="channelSettingsWatcher"> Settings watcher</param>
        /// <param name="settingsReaderWriter"> Settings storage reader/writer </param>
        /// <param name="historyWriter"> Writer of the reserving history </param>
        /// <param name="timesService">  Service providing current time based on specified server configuration </param>
        /// <param name="reportersFactory"> Report builder factory </param>
        /// <param name="cancellationToken"> Task cancellation token </param>
        /// <returns> Newly created channels reserving service </returns>
        public static Task<ChannelsReservingService> CreateAsync(
            Settings settings,
            ChannelsReservingConfig config,
            IChannelsSwitchingRepository switchingRepository,
            IChannelSettingsWatcher<ChannelSettingsSnapshot> channelSettingsWatcher,
            IChannelSettingsReaderWriter<ChannelSettingsSnapshot> settingsReaderWriter,
            IChannelsReservingHistoryWriter historyWriter,
            ITimesService<VideoServerId> timesService,
            IReportersFactory reportersFactory,
            CancellationToken cancellationToken)
        {
            // The same reservings seed both the backup map and the restored operations, so both
            // start from one view of the repository.
            var existingReservings = switchingRepository.GetAllReserving();
            var backupChannelsMap = new BackupChannelsMap(existingReservings);

            var services = new ServiceKit(
                settings,
                backupChannelsMap,
                channelSettingsWatcher,
                settingsReaderWriter,
                switchingRepository,
                historyWriter,
                timesService,
                reportersFactory);

            var existingOperations = existingReservings
                .Select(r => new SwitchOperation(r.ReservedChannel, r.BackupChannel, services))
                .ToList();

            var service = new ChannelsReservingService(
                services,
                config,
                existingOperations);
            // Operations are first restored from every persisted reserving. These calls then
            // revert and dispose those whose channel is no longer configured, add operations for
            // configured channels that have none, and push both lists to the watcher and the
            // backup map.
            service.UpdateConfig(config.ChannelsToReserve);
            service.UpdateConfig(config.BackupServers);
            return Task.FromResult(service);
        }
        /// <summary>
        /// Dispose service
        /// </summary>
        public void Dispose()
        {
            // Only the first caller, even under concurrent calls, gets 0 back and runs the
            // disposal; later calls return at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // The write lock keeps readers from iterating the operations while they are disposed
            // and cleared.
            using (CreateWriteLock())
            {
                foreach (var operation in SwitchOperations.Values)
                    operation.Dispose();

                SwitchOperations.Clear();
            }

            Services.BackupChannelsMap.Dispose();
            // The lock is disposed last, after it has been released. Any later call that takes a
            // read or write lock throws ObjectDisposedException.
            _syncRoot.Dispose();
        }
        /// <summary>
        /// Returns a task that completes once all scheduled switching operations are completed
        /// </summary>
        /// <returns> A task that completes once all scheduled switching operations are completed </returns>
        internal Task WhenAllOperationsCompleted()
        {
            List<Task> tasks;
            using (CreateReadLock())
            {
                // The tasks are collected under the lock but awaited outside it, so waiting never
                // blocks writers. Operations added after this snapshot are not waited for.
                tasks = SwitchOperations.Values.Select(
                    op => op.WhenAllOperationsCompleted()).ToList();
            }
            return Task.WhenAll(tasks);
        }
        /// <summary>
        /// Invoked once a server gets connected
        /// </summary>
        /// <param name="serverId"> Id of the connected server </param>
        /// <param name="channelsCount"> Number of channels on the server </param>
        public void OnServerConnected(
            VideoServerId serverId,
            uint channelsCount)
        {
            // A server listed as a backup is handled only by the backup map, even if some of its
            // channels also appear in ChannelsToReserve.
            if (Config.BackupServers.Contains(serverId))
            {
                Services.BackupChannelsMap.OnServerConnected(serverId, channelsCount);
                return;
            }

            // The write lock is needed because this branch may add operations.
            using (CreateWriteLock())
            {
                var channelsOfServer = Config.ChannelsToReserve
                    .Where(channel => channel.ServerId == serverId);

                foreach (var channel in channelsOfServer)
                {
                    // An existing operation means the channel was being reserved, so it is
                    // reverted now that its own server is back. Otherwise a persisted reserving,
                    // if any, is resumed with its stored backup channel.
                    if (SwitchOperations.TryGetValue(channel,
                        out var switchOperation))
                        switchOperation.Revert();
                    else
                    {
                        switchOperation = Services.SwitchingRepository.TryGetReservingFor(
                            channel,
                            out var replacement)
                                ? new SwitchOperation(
                                    channel,
                                    replacement.BackupChannel,
                                    Services)
                                : new SwitchOperation(
                                    channel,
                                    Services);
                        SwitchOperations.Add(
                            channel,
                            switchOperation);
                    }
                }
            }
        }
        /// <summary>
        /// Invoked once a server gets disconnected
        /// </summary>
        /// <param name="serverId"> Id of the disconnected server </param>
        public void OnServerDisconnected(
            VideoServerId serverId)
        {
            // A read lock is enough because the dictionary itself is not changed. Only operations
            // already using this backup server are retried.
            if (Config.BackupServers.Contains(serverId))
            {
                Services.BackupChannelsMap.OnServerDisconnected(serverId);
                using (CreateReadLock())
                {
                    foreach (var operation in SwitchOperations.Values
                        .Where(op => op.IsUsingBackupServer(serverId)))
                    {
                        operation.Retry();
                    }
                }
                return;
            }

            // No operation is created here. A configured channel without an operation is skipped,
            // unlike in OnServerConnected.
            using (CreateReadLock())
            {
                var channelsOfServer = Config.ChannelsToReserve
                    .Where(channel => channel.ServerId == serverId);

                foreach (var channel in channelsOfServer)
                {
                    if (SwitchOperations.TryGetValue(
                        channel,
                        out var operation))
                        operation.Start();
                }
            }
        }
        /// <summary>
        /// Invoked once all settings about the specified server are removed
        /// </summary>
        /// <param name="serverId"> Id of the specified server </param>
        public void OnServerRemoved(
            VideoServerId serverId)
        {
            // Removal of a server that is not a backup server does nothing here. A backup server
            // is handled like a disconnect, and its history is dropped after the retries.
            if (Config.BackupServers.Contains(serverId))
            {
                Services.BackupChannelsMap.OnServerDisconnected(serverId);
                using (CreateReadLock())
                {
                    foreach (var operation in SwitchOperations.Values
                        .Where(op => op.IsUsingBackupServer(serverId)))
                    {
                        operation.Retry();
                    }
                }
                Services.HistoryWriter.OnServerRemoved(serverId);
            }
        }
        /// <summary>
        /// Invoked once a portion of the switching history records are trimmed
        /// </summary>
        /// <param name="serverId"> Id of the server having its history records removed </param>
        /// <param name="trimTime"> Trim date time </param>
        public void OnServerStorageRecordRemoved(VideoServerId serverId, DateTime trimTime)
            => Services.HistoryWriter.Trim(serverId, trimTime);
        /// <summary>
        /// Updates the target channels configuration
        /// </summary>
        /// <param name="channelsToReserve"> New target channels collection </param>
        public void UpdateConfig(
            IReadOnlyList<ChannelId<VideoServerId>> channelsToReserve)
        {
            // Config is replaced before the lock is taken. Code reading Config outside the lock
            // may see the new list before the operations match it.
            Config = Config with
            {
                ChannelsToReserve = channelsToReserve
            };
            using (CreateWriteLock())
            {
                // The keys are copied with ToList before removal, because removing from a
                // Dictionary while enumerating its Keys throws InvalidOperationException.
                var operationsToDispose = SwitchOperations.Keys
                    .Where(channel => !channelsToReserve.Contains(channel))
                    .ToList();

                foreach (var channel in operationsToDispose)
                {
                    if (SwitchOperations.Remove(
                        channel, 
                        out var operation))
                    {
                        // The channel is reverted before its operation is disposed, so a dropped
                        // channel does not stay switched to its backup.
                        operation.Revert();
                        operation.Dispose();
                    }
                }

                // The Where is lazy, so ContainsKey runs after each earlier Add in the loop. A
                // channel listed twice in channelsToReserve therefore gets only one operation; the
                // second entry is filtered out instead of making Add throw.
                var newOperations = channelsToReserve
                    .Where(channel => !SwitchOperations.ContainsKey(channel));

                foreach (var channel in newOperations)
                {
                    var operation = Services.SwitchingRepository.TryGetReservingFor(
                        channel,
                        out var replacement)
                            ? new SwitchOperation(
                                channel,
                                replacement.BackupChannel,
                                Services)
                            : new SwitchOperation(
                                channel,
                                Services);
                    SwitchOperations.Add(
                        channel, 
                        operation);
                }
            }

            // The watcher is updated after the write lock is released, so it is never called while
            // the lock is held.
            Services.ChannelSettingsWatcher.UpdateConfig(
                channelsToReserve);
        }
        /// <summary>
        /// Updates the backup servers configuration
        /// </summary>
        /// <param name="backupServers"> New backup servers collection </param>
        public void UpdateConfig(
            IReadOnlyList<VideoServerId> backupServers)
        {
            // No lock is taken and no switch operation is changed here. Only Config and the backup
            // map see the new servers.
            Config = Config with
            {
                BackupServers = backupServers
            };
            Services.BackupChannelsMap.UpdateConfig(
                backupServers,
                Services.ChannelSettingsReaderWriter.TryGetChannelsCount);
        }
    }
}
