/*
 * Declares a fluent filter for journal searches. Each FilterBy method returns the builder for
 * chaining, and FilterByAction nests a second builder that selects action kinds.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Фильтр поиска в журнале обработки событий
/// </summary>
public interface IHandlingEventsFilterBuilder
{
    /// <summary>
    /// Takes a callback that writes the error into the IQueryBuilderReporter.
    /// </summary>
    void Abort(Action<IQueryBuilderReporter> reportError);

    /// <summary>
    /// Takes a list of trigger ids rather than a single one.
    /// </summary>
    IHandlingEventsFilterBuilder FilterByTrigger(IReadOnlyList<TriggerId> triggersIds);
    IHandlingEventsFilterBuilder FilterByAction(Action<IHandlingEventsActionFilterBuilder> filterActions);
    IHandlingEventsFilterBuilder FilterByOperator(UserId userId);
    IHandlingEventsFilterBuilder FilterByStart(DateTime start);
    IHandlingEventsFilterBuilder FilterByEnd(DateTime end);
    IHandlingEventsFilterBuilder FilterByMessage(string message);
}

/// <summary>
/// Фильтр по видам действий над событием (объединяются по ИЛИ)
/// </summary>
public interface IHandlingEventsActionFilterBuilder
{
    /// <summary>
    /// There are eight Include methods, one for each record in HistoryActions.cs; for example,
    /// IncludeProcess matches EventProcessingAction.
    /// </summary>
    IHandlingEventsActionFilterBuilder IncludeFalse();
    IHandlingEventsActionFilterBuilder IncludeDouble();
    IHandlingEventsActionFilterBuilder IncludeCaptured();
    IHandlingEventsActionFilterBuilder IncludeReleased();
    IHandlingEventsActionFilterBuilder IncludeProcess();
    IHandlingEventsActionFilterBuilder IncludeHandled();
    IHandlingEventsActionFilterBuilder IncludeReleaseBecauseOfExpired();
    IHandlingEventsActionFilterBuilder IncludeEscalated();
}
