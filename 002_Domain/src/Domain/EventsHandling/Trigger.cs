using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Триггер: по каким каналам и с какой важностью создаётся обрабатываемое событие
/// </summary>
public abstract record Trigger(TriggerId Id, string Name, IReadOnlyList<IChannelId> Channels,
    HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListIdentity? ToDoList);

/// <summary>
/// Триггер на событие сервера аналитики
/// </summary>
public sealed record AnalyticsEventTrigger(TriggerId Id, string Name, IReadOnlyList<IChannelId> Channels,
    AnalyticsEventKind EventKind, string Expression, HandlingEventSeverity Severity, TimeSpan SilenceTime,
    ToDoListIdentity? ToDoList)
    : Trigger(Id, Name, Channels, Severity, SilenceTime, ToDoList);

/// <summary>
/// Триггер, который не удалось прочитать из хранилища
/// </summary>
public sealed record InvalidTrigger(string Error, TriggerId Id, string Name, IReadOnlyList<IChannelId> Channels,
    HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListIdentity? ToDoList)
    : Trigger(Id, Name, Channels, Severity, SilenceTime, ToDoList);
