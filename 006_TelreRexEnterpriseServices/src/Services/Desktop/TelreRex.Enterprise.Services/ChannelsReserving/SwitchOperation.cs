/*
 * Runs and undoes the switch of one reserved channel onto a backup channel. The switch state lives
 * in the int `_state` (Initial, Switching, Switched) and is only moved between states with
 * `Interlocked.CompareExchange`. `Start` launches `RunAsync`, which claims Initial→Switching,
 * acquires a backup, copies the reserved channel's settings onto it, records the replacement and
 * history, and ends in Switched. `ReleaseBackupChannel`, used by `Retry` and `Revert`, cancels any
 * running attempt. It waits until it can claim Switched→Switching, then disables and releases the
 * backup and returns to Initial. `_cancellation` is shared between the run and the cancel path,
 * and whichever side swaps it to null first owns it.
 */
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Shared;

using Microsoft.Extensions.Logging;

namespace TelreRex.Enterprise.Services.ChannelsReserving
{
    internal sealed class SwitchOperation : IDisposable
    {
        /// <summary>
        /// Stored in `_state` as an int so that `Interlocked` operations can test and set it
        /// atomically.
        /// </summary>
        private enum State
        {
            Initial,

            /// <summary>
            /// Идёт переключение архива 
            /// </summary>
            Switching,

            /// <summary>
            /// Архив переключился
            /// </summary>
            Switched
        }

        /// <summary>
        /// Резервный канал
        /// </summary>
        private ChannelId<VideoServerId>? _backupChannel;

        /// <summary>
        /// Состояние сервиса
        /// </summary>
        private int _state;

        /// <summary>
        /// Задача, которая обрабатывает событие
        /// </summary>
        private Task _runTask;

        /// <summary>
        /// Событие для отмены проверки состояния сервера
        /// </summary>
        private CancellationTokenSource _cancellation;

        /// <summary>
        /// Сервер на котором произошло переключение архива
        /// </summary>
        public ChannelId<VideoServerId> ReservedChannel { get; }

        /// <summary>
        /// Используется ли резервный канал на заданном сервере
        /// </summary>
        public bool IsUsingBackupServer(VideoServerId serverId)
        {
            // Reads the field once, so the comparison uses a single value even if another thread
            // swaps `_backupChannel` meanwhile.
            var backupChannel = _backupChannel;

            // With no backup channel the left side is null, so the result is false for any
            // non-null `serverId`.
            return backupChannel?.ServerId == serverId;
        }

        private ChannelsReservingService.ServiceKit Services { get; }

        public SwitchOperation(ChannelId<VideoServerId> reservedChannel, ChannelsReservingService.ServiceKit services)
        {
            ReservedChannel = reservedChannel;
            Services = services;

            _state = (int)State.Initial;
        }

        /// <summary>
        /// Creates the operation directly in Switched with a known backup. `Start` then returns at
        /// once from `RunAsync`, and `Retry` or `Revert` release this backup.
        /// </summary>
        public SwitchOperation(
            ChannelId<VideoServerId> reservedChannel,
            ChannelId<VideoServerId> backupChannel,
            ChannelsReservingService.ServiceKit services)
            : this(reservedChannel, services)
        {
            _backupChannel = backupChannel;
            _state = (int)State.Switched;
        }

        public void Dispose()
        {
            Cancel();
        }

        private void Cancel()
        {
            // Swapping in null means a given source is cancelled by at most one caller. `RunAsync`
            // disposes the source through its own `using`.
            Interlocked.Exchange(ref _cancellation, null)?.Cancel();
        }


        public void Start()
        {
            // Calling `Start` while a run is still going is a no-op.
            if(_runTask is { IsCompleted: false })
            {
                return;
            }

            _runTask = Task.Run(RunAsync);
        }

        public void Retry()
        {
            // Releasing first returns the state to Initial. Otherwise the new `RunAsync` would see
            // Switched and exit without acquiring a fresh backup.
            ReleaseBackupChannel();
            Start();
        }

        public void Revert()
        {
            ReleaseBackupChannel();
        }

        internal Task WhenAllOperationsCompleted()
        {
            // Null when the operation was never started or when the run's exit callback has
            // cleared `_runTask`.
            return _runTask ?? Task.CompletedTask;
        }

        private async Task RunAsync()
        {
            const int initial = (int)State.Initial;
            const int switching = (int)State.Switching;
            const int switched = (int)State.Switched;

            while(true)
            {
                // Initial→Switching claims the operation for this run. Switched means the switch
                // is already done. Switching means another run or a release holds it, so poll
                // every 100 ms.
                var current = Interlocked.CompareExchange(ref _state, switching, initial);

                if(current == switched)
                {
                    return;
                }

                if(current == initial)
                {
                    break;
                }

                await Task.Delay(100);
            }

            // The callback on this token puts a state still left at Switching back to Initial, so
            // a failed or cancelled run can be started again. A state already set to Switched is
            // kept as it is.
            using var finally_ = new DisposableToken<int>(0, _ =>
            {
                if(_state == switching)
                {
                    _state = initial;
                }

                _runTask = null;
            });

            using var getSettingsReporter = Services.ReportersFactory.CreateChannelSettingsReaderWriterReporter(null, LogLevel.Error);
            
            // If the reserved channel's settings cannot be read, the run ends and the state falls
            // back to Initial.
            if(!Services.ChannelSettingsWatcher.TryGetSettings(ReservedChannel, getSettingsReporter, out var settings))
            {
                return;
            }

            if(!settings.IsEnabled)
            {
                // The copy written to the backup is always enabled, even when the reserved channel
                // itself is disabled.
                settings = settings with { IsEnabled = true};
            }

            using var cancellation = new CancellationTokenSource();
            
            // The source is published only when none is already stored. If another source is
            // present, this run exits and lets that one stay in control.
            if(Interlocked.CompareExchange(ref _cancellation, cancellation, null) is { })
            {
                return;
            }

            using var logger = Services.ReportersFactory.CreateChannelsReservingSwitchOperationLogger(ReservedChannel);

            while(!cancellation.IsCancellationRequested)
            {
                ChannelId<VideoServerId> backupChannel = null;

                try
                {
                    // Waits for a free backup channel and throws `OperationCanceledException` when
                    // cancelled.
                    backupChannel = await Services.BackupChannelsMap.AcquireBackupChannelAsync(cancellation.Token);

                    logger.BackupChannelAcquiredFor(backupChannel);

                    using var setSettingsReporter = Services.ReportersFactory.CreateChannelSettingsReaderWriterReporter(null, LogLevel.Error);

                    // Выполняем копирование настроек рекордера с активного канала
                    if(!await Services.ChannelSettingsReaderWriter.TrySetSettingsAsync(backupChannel, settings, setSettingsReporter, 
                       cancellation.Token))
                    {
                        // This is the only release that passes true, and it is used when the
                        // settings could not be written.
                        Services.BackupChannelsMap.ReleaseBackupChannel(backupChannel, true);

                        // A cancel during this delay throws and is handled by the first catch
                        // below.
                        await Task.Delay(Services.Settings.NextTryInterval, cancellation.Token);
                        continue;
                    }

                    // Both server times are needed for the history record. If either is missing,
                    // the backup is returned and the loop tries again after the interval.
                    if(!Services.TimesService.TryGetServerTime(backupChannel.ServerId, out var backupServerTime) 
                        || !Services.TimesService.TryGetServerTime(ReservedChannel.ServerId, out var activeServersTime))
                    {
                        logger.GetServerTimeFailed(); 
                        Services.BackupChannelsMap.ReleaseBackupChannel(backupChannel, false);

                        await Task.Delay(Services.Settings.NextTryInterval, cancellation.Token);
                        continue;
                    }

                    // Publishes the new backup, and any backup left from an earlier switch is
                    // released.
                    var oldBackupChannel = Interlocked.Exchange(ref _backupChannel, backupChannel);

                    if(oldBackupChannel is { })
                    {
                        Services.BackupChannelsMap.ReleaseBackupChannel(oldBackupChannel, false);
                    }

                    var replacement = new ChannelReplacement
                    (
                        ReservedChannel,
                        backupChannel,
                        Services.TimesService.GetOwnTime()
                    );

                    Services.SwitchingRepository.AddSwitching(replacement);
                    Services.HistoryWriter.StartReservingRecord(ReservedChannel, backupChannel, activeServersTime, backupServerTime, Services.TimesService.GetOwnTime());
                    // Switched is set only after the repository and history entries exist, so a
                    // waiting `ReleaseBackupChannel` always finds a complete switch to undo.
                    _state = switched;
                    break;
                }
                catch(OperationCanceledException)
                {
                    // Returns a backup acquired in this pass before the loop exits.
                    if(backupChannel is { })
                    {
                        Services.BackupChannelsMap.ReleaseBackupChannel(backupChannel, false);
                    }

                    break;
                }
                catch(Exception ex)
                {
                    if(backupChannel is { })
                    {
                        Services.BackupChannelsMap.ReleaseBackupChannel(backupChannel, false);
                    }

                    // Unexpected errors do not end the run. The backup is returned, the error is
                    // logged, and the loop retries after the interval.
                    logger.UnknownError(ex);

                    try
                    {
                        await Task.Delay(Services.Settings.NextTryInterval, cancellation.Token);
                    }
                    catch(OperationCanceledException)
                    {
                        break;
                    }
                }
            }

            // Clears the stored source before the `using` disposes it. If `Cancel` already took
            // it, this swaps null for null.
            Interlocked.Exchange(ref _cancellation, null);
        }

        private void ReleaseBackupChannel()
        {
            // Cancelling first makes a running `RunAsync` leave its acquire loop. Its exit
            // callback then resets Switching to Initial, which lets the wait below finish.
            Cancel();

            // Что бы не было одновременных операций, проталкиваем состояние сервиса в Switching
            // При этом ожидаем не устанавливается ли оно в Switched
            while(true)
            {
                // Switched→Switching claims the release. Initial means there is nothing to undo.
                // Switching means a run is in progress, so the thread sleeps 100 ms and checks
                // again.
                var current = Interlocked.CompareExchange(ref _state, (int)State.Switching, (int)State.Switched);

                if(current == (int)State.Initial)
                {
                    // Нечего завершать - резервный канал не выделен
                    return;
                }
                
                if(current == (int)State.Switched)
                {
                    // копирование произошло, продолжим с прерыванием
                    break;
                }

                Thread.Sleep(100);
            }

            // Whatever happens below, the operation ends in Initial, ready for a new `Start`.
            using var finally_ = new DisposableToken<int>(0, _ =>
            {
                _state = (int)State.Initial;
            });

            // Отключим выделенный резервный канал, если он есть
            var backupChannel = Interlocked.Exchange(ref _backupChannel, null);

            if(backupChannel is null)
            {
                return;
            }

            // Отключим резервный канал
            using var reporterWriter = Services.ReportersFactory.CreateChannelSettingsReaderWriterReporter(null, LogLevel.Warning);

            // The result is not checked, and the release and record updates go ahead even if
            // disabling fails.
            Services.ChannelSettingsReaderWriter.TryDisableChannel(backupChannel, reporterWriter);

            // These steps undo the acquire, `AddSwitching` and `StartReservingRecord` done by
            // `RunAsync`.
            Services.BackupChannelsMap.ReleaseBackupChannel(backupChannel, false);
            Services.SwitchingRepository.RemoveSwitching(ReservedChannel, backupChannel);
            Services.HistoryWriter.EndReservingRecord(ReservedChannel, backupChannel, Services.TimesService.GetOwnTime());

            using var logger = Services.ReportersFactory.CreateChannelsReservingSwitchOperationLogger(ReservedChannel);

            logger.BackupChannelReleased(backupChannel);
        }
    }
}
