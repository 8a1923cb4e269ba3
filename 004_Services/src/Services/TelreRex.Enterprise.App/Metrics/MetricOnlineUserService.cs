/*
 * Publishes the number of online users as a Prometheus gauge. The value is recomputed from the
 * watcher's full user map on every list change rather than adjusted by deltas.
 */
using TelreRex.Enterprise.Domain.Servers.Connection;
using Prometheus;
using System;

namespace TelreRex.Enterprise.App.Metrics
{
	public class MetricOnlineUserService : IDisposable
	{
		const string Name = "total_onlineUsers";

		readonly Gauge _gauge;
		readonly IConnectedUsersWatcher _connectedUsersWatcher;

		public MetricOnlineUserService(IConnectedUsersWatcher connectedUsersWatcher)
		{
			_gauge = Prometheus.Metrics.CreateGauge(Name, string.Empty);

			_connectedUsersWatcher = connectedUsersWatcher;
			_connectedUsersWatcher.UsersListChanged += OnConnectedUsersListChanged;
		}

		public void Dispose()
		{
			_connectedUsersWatcher.UsersListChanged -= OnConnectedUsersListChanged;
		}

		void OnConnectedUsersListChanged(IConnectedUsersWatcher sender)
		{
			var usersMap = sender.GetUsersMap();
			// The total is enterprise users plus local users; for example, 3 enterprise and 2
			// local users set the gauge to 5.
			var usersCount = usersMap.EnterpriseUsers.Count + usersMap.LocalUsers.Count;

			_gauge.Set(usersCount);
		}
	}
}
