using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Запись журнала обработки событий
/// </summary>
public interface IEventsHandlingHistoryWriter
{
    Task<EventFullDescription?> TryAddEvent(DateTime now, AnalyticsEvent<AnalyticsServerId> @event, Trigger trigger,
        TimeSpan? escalateTime, string channelName, IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task<bool> TryAddNotification(HandlingEventNotification notification, IRepositoryReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Последние count событий с их действиями, от старых к новым
    /// </summary>
    Task<IReadOnlyList<HandlingEventHistoryBase>?> TryGetInitialHistoryAsync(uint count, IRepositoryReporter reporter,
        CancellationToken cancellationToken);
}
