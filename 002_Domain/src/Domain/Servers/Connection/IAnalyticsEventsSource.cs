/*
 * Disposable source of analytics events: Apply takes a subscribe request, and NewEvent delivers
 * each event.
 */
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IAnalyticsEventsSource<TServerId> : IDisposable where TServerId : IServerId
{
    void Apply(EventsSubscribeRequest request);
    event Action<AnalyticsEvent<TServerId>> NewEvent;
}
