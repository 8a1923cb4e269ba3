/*
 * Runs the channel reserving feature as a hosted service. CreateAsync builds the parts in
 * dependency order: the switching repository (loaded from saved state), the history writer, the
 * channel watcher and reserving service (both from the configured channels and backup servers),
 * and the server state watcher. StartAsync connects configuration change events to the service and
 * arms a one-shot check that runs a minute later. StopAsync undoes this in reverse order, waiting
 * for the service's pending operations before stopping the repository and the history writer.
 */
using Microsoft.Extensions.Hosting;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Services.Servers;
using System.Linq;

namespace TelreRex.Enterprise.Services.ChannelsReserving
{
    public class ChannelsReservingServiceStarter : IHostedService
    {
        /// <summary>
        /// One-shot timer for CheckServersState; whichever of the callback or StopAsync swaps it
        /// out with Interlocked.Exchange first disposes it.
        /// </summary>
        private Timer? _checkServersStateTimer;
        /// <summary>
        /// Non-null only between StartAsync and StopAsync; CheckServersState reads it to decide
        /// whether to run and to get its cancellation token.
        /// </summary>
        private CancellationTokenSource? _lifetime;

        private IChannelsReservingConfigStorage ConfigStorage { get; }
        private ChannelsSwitchingRepository SwitchingRepository { get; }
        private ChannelsReservingHistoryWriter HistoryWriter { get; }
        private ChannelsReservingService ChannelsReservingService { get; }
        private VideoServersStateWatcher VideoServersStateWatcher { get; }
        private IConnectedVideoServersWatcher ConnectedVideoServersWatcher { get; }
        private IReportersFactory ReportersFactory { get; }
        /// <summary>
        /// Private so instances come only from CreateAsync, which builds and wires the
        /// dependencies.
        /// </summary>
        private ChannelsReservingServiceStarter(
            IChannelsReservingConfigStorage configStorage,
            ChannelsSwitchingRepository switchingRepository,
            ChannelsReservingHistoryWriter historyWriter,
            ChannelsReservingService channelsReservingService,
            VideoServersStateWatcher videoServersStateWatcher,
            IConnectedVideoServersWatcher connectedVideoServersWatcher,
            IReportersFactory reportersFactory)
        {
            ConfigStorage = configStorage;
            SwitchingRepository = switchingRepository;
            HistoryWriter = historyWriter;
            ChannelsReservingService = channelsReservingService;
            VideoServersStateWatcher = videoServersStateWatcher;
            ConnectedVideoServersWatcher = connectedVideoServersWatcher;
            ReportersFactory = reportersFactory;
        }

        /// <summary>
        /// Builds the object graph; must finish before the host calls StartAsync. Channels and
        /// backup servers are read from configStorage once here, and later changes reach the
        /// service only through the events subscribed in StartAsync.
        /// </summary>
        public static async Task<ChannelsReservingServiceStarter> CreateAsync(
            ConnectedVideoServersWatcher videoServersWatcher,
            ITimesService<VideoServerId> timesService,
            IChannelSettingsReaderWriter<ChannelSettingsSnapshot> channelSettingsReaderWriter,
            IChannelsReservingConfigStorage configStorage,
            IChannelsReservingStateStorage stateStorage,
            IChannelsReservingHistoryStorage historyStorage,
            IVideoServersConfigurationRepository serversRepository,
            IReportersFactoryFactory reportersFactoryFactory,
            CancellationToken cancellationToken)
        {
            var switchingRepository = await ChannelsSwitchingRepository.CreateAsync(stateStorage, reportersFactoryFactory.Create<ChannelsSwitchingRepository>(), cancellationToken);
            var historyWriter = new ChannelsReservingHistoryWriter(historyStorage, reportersFactoryFactory.Create<ChannelsReservingHistoryWriter>());
            // One reporter shared by both configuration reads below; the using declaration
            // disposes it when the method returns.
            using var reporter = reportersFactoryFactory
                .Create<ChannelsReservingServiceStarter>()
                .CreateServerConfigurationReporter(null, Microsoft.Extensions.Logging.LogLevel.Error, nameof(ChannelsReservingServiceStarter.CreateAsync));
            var channelsToReserve = (await configStorage.GetReservingChannelsDescriptionsAsync(reporter, cancellationToken))
                .Select((desc) => desc.Channel)
                .ToList();
            var backupServers = (await configStorage.GetBackupVideoServersAsync(reporter, cancellationToken))
                .Select((s) => s.ServerId)
                .ToList();
            // The watcher is given only the channels selected for reserving.
            var channelsWatcher = new ChannelSettingsWatcher(
                channelsToReserve,
                videoServersWatcher,
                channelSettingsReaderWriter,
                reportersFactoryFactory.Create<ChannelSettingsWatcher>());
            var channelsReservingService = await ChannelsReservingService.CreateAsync(
                ChannelsReservingService.Settings.Default,
                new ChannelsReservingConfig(channelsToReserve, backupServers),
                switchingRepository,
                channelsWatcher,
                channelSettingsReaderWriter,
                historyWriter,
                timesService,
                reportersFactoryFactory.Create<ChannelsReservingService>(),
                cancellationToken);
            var videoServersStateWatcher = new VideoServersStateWatcher(
                videoServersWatcher,
                channelsReservingService,
                channelSettingsReaderWriter,
                serversRepository);
            return new ChannelsReservingServiceStarter(
                configStorage,
                switchingRepository,
                historyWriter,
                channelsReservingService,
                videoServersStateWatcher,
                videoServersWatcher,
                reportersFactoryFactory.Create<ChannelsReservingServiceStarter>());
        }

        /// <summary>
        /// Called by the host at startup. The repository and the history writer start concurrently,
        /// and the returned task completes when both have started.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            ConfigStorage.ReservingChannelsChanged += ChannelsReservingService.UpdateConfig;
            ConfigStorage.BackupServersChanged += ChannelsReservingService.UpdateConfig;
            _lifetime = new CancellationTokenSource();
            // An infinite period makes the timer fire once, one minute after start.
            _checkServersStateTimer = new Timer(CheckServersState, state: null, dueTime: TimeSpan.FromMinutes(1), period: Timeout.InfiniteTimeSpan);
            return Task.WhenAll(
                SwitchingRepository.StartAsync(cancellationToken),
                HistoryWriter.StartAsync(cancellationToken));
        }

        /// <summary>
        /// Called by the host at shutdown. The steps run in reverse order of setup.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Cancelling first makes an in-flight CheckServersState stop its storage reads.
            // Setting the field to null makes a callback that fires afterwards return at once.
            if (_lifetime != null)
            {
                _lifetime.Cancel();
                _lifetime.Dispose();
                _lifetime = null;
            }
            var checkServersStateTimer = Interlocked.Exchange(ref _checkServersStateTimer, null);
            if (checkServersStateTimer != null)
            {
                await checkServersStateTimer.DisposeAsync();
            }
            // Unsubscribing before waiting keeps configuration changes from starting new service
            // work while shutdown is in progress.
            ConfigStorage.ReservingChannelsChanged -= ChannelsReservingService.UpdateConfig;
            ConfigStorage.BackupServersChanged -= ChannelsReservingService.UpdateConfig;
            // The wait task is captured before Dispose so that it also covers the operations
            // Dispose cancels.
            var operations = ChannelsReservingService.WhenAllOperationsCompleted();
            ChannelsReservingService.Dispose(); // отменяет операции, ждущие резервный канал
            await operations;
            // Stopped only after the service's operations end, so any switchings and history those
            // operations recorded are included in the final flush.
            await Task.WhenAll(
                SwitchingRepository.StopAsync(cancellationToken),
                HistoryWriter.StopAsync(cancellationToken));
            VideoServersStateWatcher.Dispose();
        }

        /// <summary>
        /// Timer callback, so it must be async void. Any exception, including cancellation from
        /// StopAsync, ends the check silently.
        /// </summary>
        private async void CheckServersState(object? state)
        {
            var lifetime = _lifetime;
            if (lifetime == null)
            {
                return;
            }
            try
            {
                var cancellationToken = lifetime.Token;
                // Disposes the one-shot timer here unless StopAsync has already taken it.
                var timer = Interlocked.Exchange(ref _checkServersStateTimer, null);
                if (timer != null)
                {
                    await timer.DisposeAsync();
                }

                // A single snapshot is used for every comparison below, so all servers are judged
                // against the same moment.
                var connectedServers = ConnectedVideoServersWatcher.GetSnapshot();
                using var reporter = ReportersFactory.CreateServerConfigurationReporter(
                    null,
                    Microsoft.Extensions.Logging.LogLevel.Error,
                    "CheckServersState");
                var backupServers = await ConfigStorage.GetBackupVideoServersAsync(reporter, cancellationToken);
                foreach (var backupServer in backupServers)
                {
                    // A backup server absent from the snapshot is reported as disconnected. For
                    // example, if backup server 7 is missing from a snapshot of servers 1 and 2,
                    // OnServerDisconnected(7) is called.
                    if (connectedServers.All((desc) => desc.Id != backupServer.ServerId))
                    {
                        ChannelsReservingService.OnServerDisconnected(backupServer.ServerId);
                    }
                }

                var reservingChannels = await ConfigStorage.GetReservingChannelsDescriptionsAsync(reporter, cancellationToken);
                foreach (var reservingChannel in reservingChannels)
                {
                    // The id is checked for each channel, so a missing server that hosts several
                    // reserved channels is reported once per channel.
                    if (connectedServers.All((desc) => desc.Id != reservingChannel.Channel.ServerId))
                    {
                        ChannelsReservingService.OnServerDisconnected(reservingChannel.Channel.ServerId);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
