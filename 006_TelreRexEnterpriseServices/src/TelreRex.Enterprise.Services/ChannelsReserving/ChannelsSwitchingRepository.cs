/*
 * Keeps the current list of channel replacements (a reserved channel and the backup channel
 * standing in for it) in memory and persists it to state storage. Reads and changes happen under
 * _syncRoot. Each change sets a dirty flag and triggers a save through a delayed action. The save
 * writes a snapshot of the list and clears the flag, and if the write reports errors it sets the
 * flag again so a later save retries.
 */
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Services.ChannelsReserving
{
    public sealed class ChannelsSwitchingRepository : 
        IChannelsSwitchingRepository,
        Microsoft.Extensions.Hosting.IHostedService
    {
        private static readonly TimeSpan SaveToDbDelay = TimeSpan.FromSeconds(15d);

        private readonly IChannelsReservingStateStorage _storage;
        private readonly IReportersFactory _reportersFactory;
        private readonly DelayedAsyncAction<int> _saveToDbAction;

        private readonly object _syncRoot = new object();
        private readonly List<ChannelReplacement> _replacements;
        /// <summary>
        /// Dirty flag. It starts true because the list starts equal to the state just read from
        /// storage.
        /// </summary>
        private bool _isSavedToDb = true;

        private ChannelsSwitchingRepository(
            IReadOnlyList<ChannelReplacement> savedState,
            IChannelsReservingStateStorage storage,
            IReportersFactory reportersFactory)
        {
            _storage = storage;
            _reportersFactory = reportersFactory;
            // Copied into a new list so that later changes never affect the caller's collection.
            _replacements = new List<ChannelReplacement>(savedState);
            _saveToDbAction = new DelayedAsyncAction<int>(
                (_, _, cancellationToken) => SaveToDbAsync(cancellationToken),
                SaveToDbDelay);
        }
        public static async Task<ChannelsSwitchingRepository> CreateAsync(
            IChannelsReservingStateStorage storage,
            IReportersFactory reportersFactory,
            CancellationToken cancellationToken)
        {
            using var reporter = reportersFactory.CreateRepositoryReporter(null, Microsoft.Extensions.Logging.LogLevel.Error, nameof(ChannelsSwitchingRepository.CreateAsync));
            return new ChannelsSwitchingRepository(await storage.ReadStateAsync(reporter, cancellationToken), storage, reportersFactory);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Flushes any unsaved state directly, then disposes the delayed action.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await WhenAllOperationCompleted(cancellationToken);
            await _saveToDbAction.DisposeAsync();
        }

        public void AddSwitching(ChannelReplacement reserving)
        {
            lock (_syncRoot)
            {
                _replacements.Add(reserving);
                // Set inside the lock together with the change, so a save that takes its snapshot
                // afterwards always sees this entry.
                _isSavedToDb = false;
            }
            _saveToDbAction.Invoke(0);
        }

        public void RemoveSwitching(ChannelId<VideoServerId> reservedChannel, ChannelId<VideoServerId> backupChannel)
        {
            lock (_syncRoot)
            {
                // Removes every entry whose BackupChannel equals backupChannel, so duplicate
                // entries go together.
                _replacements.RemoveAll((item) => item.BackupChannel == backupChannel);
                _isSavedToDb = false;
            }
            _saveToDbAction.Invoke(0);
        }

        public IReadOnlyList<ChannelReplacement> GetAllReserving()
        {
            lock (_syncRoot)
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                return _replacements.ToArray();
            }
        }

        public bool TryGetReservingFor(
            ChannelId<VideoServerId> channelId,
            [NotNullWhen(true)] out ChannelReplacement? replacement)
        {
            lock (_syncRoot)
            {
                // Find returns the first match, or default when nothing matches, so comparing with
                // default tells the caller whether a match was found.
                replacement = _replacements.Find((item) => item.ReservedChannel == channelId);
                return replacement != default;
            }
        }

        /// <summary>
        /// Completes at once when nothing is unsaved. Otherwise it performs the save immediately.
        /// </summary>
        internal Task WhenAllOperationCompleted(CancellationToken cancellationToken)
        {
            return SaveToDbAsync(cancellationToken);
        }

        private async Task SaveToDbAsync(CancellationToken cancellationToken)
        {
            ChannelReplacement[] savedReplacements;
            lock (_syncRoot)
            {
                // Nothing is written when no change has happened since the last successful save.
                if (_isSavedToDb)
                {
                    return;
                }
                savedReplacements = _replacements.ToArray();
                // Cleared before the write so that a change arriving during the write sets the
                // flag again and is saved later.
                _isSavedToDb = true;
            }
            var errors = new LastErrorContainer();
            using (var reporter = _reportersFactory.CreateRepositoryReporter(errors, Microsoft.Extensions.Logging.LogLevel.Error, nameof(ChannelsSwitchingRepository.SaveToDbAsync)))
            {
                await _storage.WriteStateAsync(savedReplacements, reporter, cancellationToken);
                // Storage errors are collected through the reporter rather than thrown. Marking
                // the state unsaved again makes the next save or stop retry the write.
                if (errors.HasErrors)
                {
                    lock (_syncRoot)
                    {
                        _isSavedToDb = false;
                        return;
                    }
                }
            }
        }
    }
}
