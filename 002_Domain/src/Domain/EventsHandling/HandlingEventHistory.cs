using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Запись журнала обработки события
/// </summary>
public abstract record HandlingEventHistoryBase(HandlingEventId Id, DateTime TimeStamp, TriggerIdentity Trigger,
    IReadOnlyList<HistoryActionBase> Actions);

/// <summary>
/// Запись журнала обработки события от сервера (аналитики или видео)
/// </summary>
public sealed record HandlingEventHistory<TServerId>(HandlingEventId Id, DateTime TimeStamp, ChannelId<TServerId> ChannelId,
    AnalyticsEventId EventId, AnalyticsEventKind EventKind, string EventArgs, TriggerIdentity Trigger,
    IReadOnlyList<HistoryActionBase> Actions)
    : HandlingEventHistoryBase(Id, TimeStamp, Trigger, Actions) where TServerId : IServerId;
