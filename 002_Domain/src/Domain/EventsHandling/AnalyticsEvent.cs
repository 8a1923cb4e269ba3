using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Вид события аналитики
/// </summary>
public sealed record AnalyticsEventKind(string InternalName)
{
    public override string ToString() => InternalName;
}

/// <summary>
/// Идентификатор события аналитики на сервере аналитики
/// </summary>
public readonly record struct AnalyticsEventId(Guid InternalId);

/// <summary>
/// Событие, пришедшее от сервера аналитики
/// </summary>
public sealed record AnalyticsEvent<TServerId>(AnalyticsEventId Id, AnalyticsEventKind EventKind, string EventArgs,
    ChannelId<TServerId> ChannelId, DateTime TimeStamp) where TServerId : IServerId;
