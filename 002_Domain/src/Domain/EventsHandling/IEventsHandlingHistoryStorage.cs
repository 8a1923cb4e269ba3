/*
 * Extends the journal writer with reading and cleanup: one event by id, a filtered search, and
 * removal of old entries or of everything from one server.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Журнал обработки событий: запись, поиск, очистка
/// </summary>
public interface IEventsHandlingHistoryStorage : IEventsHandlingHistoryWriter
{
    Task<HandlingEventHistoryBase?> TryGetEvent(HandlingEventId eventId, IEventsHandlingHistoryReporter reporter,
        CancellationToken cancellationToken);

    /// <summary>
    /// The caller fills in the filter through the callback, and the builder's Abort reports into an
    /// IQueryBuilderReporter.
    /// </summary>
    Task<IReadOnlyList<HandlingEventHistoryBase>?> TryGetHistoryAsync(Action<IHandlingEventsFilterBuilder> tryBuildFilter,
        IQueryBuilderReporter reporter, CancellationToken cancellationToken);

    void UpdateSettings(TimeSpan archiveDepth);
    /// <summary>
    /// Takes the current time from the caller rather than reading a clock itself.
    /// </summary>
    Task RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken);
    Task RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken);
}
