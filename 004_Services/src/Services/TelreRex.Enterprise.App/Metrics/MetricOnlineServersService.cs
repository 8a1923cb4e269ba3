/*
 * Keeps a Prometheus gauge equal to the number of connected servers of one kind by applying the
 * watcher's list-change events to it. The base class creates the gauge under the given name and
 * subscribes to the watcher in its constructor. Dispose unsubscribes. The two subclasses only fix
 * the metric name for video servers and for analytics servers.
 */
using TelreRex.Enterprise.Domain.Servers;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using Prometheus;
using System;

namespace TelreRex.Enterprise.App.Metrics
{
	public abstract class MetricOnlineServersService<TServerId> : IDisposable
		where TServerId : IServerId
	{
		readonly Gauge _gauge;
		readonly IConnectedServersWatcher<TServerId> _connectedServersWatcher;

		protected MetricOnlineServersService(string name, IConnectedServersWatcher<TServerId> connectedServersWatcher)
		{
			// CreateGauge registers the metric by name in the default registry, which is why each
			// subclass passes its own distinct name.
			_gauge = Prometheus.Metrics.CreateGauge(name, string.Empty);

			_connectedServersWatcher = connectedServersWatcher;
			_connectedServersWatcher.ServersListChanged += _connectedServersWatcher_ServersListChanged;
		}

		public virtual void Dispose()
		{
			_connectedServersWatcher.ServersListChanged -= _connectedServersWatcher_ServersListChanged;
		}

		/// <summary>
		/// The gauge applies deltas, so it matches the watcher only if it starts in step with it.
		/// For example, Add, Add, Remove gives 1, and Clear resets it to 0 whatever the count was.
		/// Any other action leaves the gauge unchanged.
		/// </summary>
		void _connectedServersWatcher_ServersListChanged(IConnectedServersWatcher<TServerId> connectedServersWatcher, ServersListChangedArgs<ServerIdentity<TServerId>> args)
		{
			switch (args.Action)
			{
				case ServersListChangedAction.Add:
					_gauge.Inc();
					break;

				case ServersListChangedAction.Remove:
					_gauge.Dec();
					break;

				case ServersListChangedAction.Clear:
					_gauge.Set(0);
					break;
			}
		}
	}

	public class MetricOnlineVideoServersService : MetricOnlineServersService<VideoServerId>
	{
		const string Name = "total_onlineVideoServers";

		public MetricOnlineVideoServersService(IConnectedVideoServersWatcher connectedServersWatcher)
			: base(Name, connectedServersWatcher)
		{

		}
	}

	public class MetricOnlineAnalyticsServersService : MetricOnlineServersService<AnalyticsServerId>
	{
		const string Name = "total_onlineAnalyticsServers";

		public MetricOnlineAnalyticsServersService(IConnectedAnalyticsServersWatcher connectedServersWatcher)
			: base(Name, connectedServersWatcher)
		{

		}
	}
}
