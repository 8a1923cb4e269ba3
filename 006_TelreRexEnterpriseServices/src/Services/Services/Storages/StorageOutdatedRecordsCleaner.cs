/*
 * Runs an hourly cleanup of stored records on a timer that the host starts and stops. Each tick
 * removes outdated user actions, then outdated event-handling history, then processes
 * event-handling configuration marked as removed. The three steps run one after another and share
 * one reporter and one cancellation deadline.
 */
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UserActions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelreRex.Enterprise.Services.Storages
{
	/// <summary>
	/// Удаляет устаревшие записи в хранилищах.
	/// -истекшие действия пользователей из истории
	/// -истекшие события из истории
	/// -события, помеченные к удалению
	/// </summary>
	public class StorageOutdatedRecordsCleaner : IHostedService
	{
		private readonly IUserActionsRepository _userActionsRepository;
		private readonly IEventsHandlingHistoryStorage _eventsHandlingHistoryStorage;
		private readonly IEventsHandlingConfigStorage _eventsHandlingConfigStorage;
		private readonly IReportersFactory _reportersFactory;
		/// <summary>
		/// Stays null until StartAsync runs, so StopAsync also works when the host stops before
		/// start.
		/// </summary>
		private Timer? _timer = null;

		public StorageOutdatedRecordsCleaner(IUserActionsRepository userActionsRepository,
			IEventsHandlingHistoryStorage eventsHandlingHistoryStorage,
			IEventsHandlingConfigStorage eventsHandlingConfigStorage,
			IReportersFactory reportersFactory)
		{
			_userActionsRepository = userActionsRepository;
			_eventsHandlingHistoryStorage = eventsHandlingHistoryStorage;
			_eventsHandlingConfigStorage = eventsHandlingConfigStorage;
			_reportersFactory = reportersFactory;
		}

		public Task StartAsync(CancellationToken cancellationToken)
		{
			// The first tick comes one hour after start, not at once, and then one every hour.
			_timer = new Timer(OnTick, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
			
			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			_timer?.Dispose();
			
			return Task.CompletedTask;
		}

		private async void OnTick(object? state)
		{
			// The ten-minute limit covers all three steps together, not each one.
			using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
			using IRepositoryReporter reporter = _reportersFactory.CreateRepositoryReporter(null, LogLevel.Trace, nameof(OnTick));
			
			// Local wall-clock time with its kind set to Unspecified; the same value is the cutoff
			// for both removal calls.
			var now = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified);
			await _userActionsRepository.RemoveOutdated(now, reporter, cts.Token);

			await _eventsHandlingHistoryStorage.RemoveOutdated(now, reporter, cts.Token);

			await _eventsHandlingConfigStorage.ProcessMarkedAsRemoved(reporter, cts.Token);
		}
	}
}
