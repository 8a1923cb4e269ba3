/*
 * Base for one client's notification stream: on construction it subscribes to change events from
 * the user, role and server repositories and from the connected-server watchers, and forwards
 * updates through a server-sent event sender. Connected-server list changes are not sent at once;
 * they go through two delayed actions, each built with a one-second interval, which call the
 * derived class's list senders. Derived classes implement every event handler and list sender,
 * using the base helpers to write removal and profile events, resolve a user's role ids and map
 * local security to SDK models. DisposeAsync cancels the lifetime, unsubscribes all handlers, then
 * awaits disposal of both delayed actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using UserLocalSecurity = TelreRex.Enterprise.SDK.API.UsersApi.UserLocalSecurity;

namespace TelreRex.Enterprise.Api.General;

abstract class NotificationsSubscription : IAsyncDisposable
{
	protected readonly IConnectedAnalyticsServersWatcher ConnectedAnalyticsServers;
	protected readonly IAnalyticsServersPermissionsService AnalyticsServersPermissionsService;
	protected readonly IConnectedVideoServersWatcher ConnectedVideoServers;
	protected readonly IConnectedUsersWatcher ConnectedUsers;
	protected readonly ServerSentEventSender SseSender;
	protected readonly IVideoServersPermissionsService VideoServersPermissionsService;
	protected readonly IUsersRepository UsersRepository;
	protected readonly IRolesRepository RolesRepository;
	protected readonly IVideoServersConfigurationRepository VideoServersRepository;
	protected readonly IAnalyticsServersConfigurationRepository AnalyticsServersRepository;

	/// <summary>
	/// Linked to the constructor's token, so it is cancelled when either that token is cancelled or
	/// DisposeAsync runs.
	/// </summary>
	protected readonly CancellationTokenSource LifeTime;
	protected readonly IWebApiReportersFactory ReportersFactory;

	/// <summary>
	/// Holds 0 until the first DisposeAsync swaps it to 1 atomically.
	/// </summary>
	private int _disposed;

	/// <summary>
	/// The int argument carries nothing; the list-change handlers always pass 0.
	/// </summary>
	protected readonly DelayedAsyncAction<int> SendVideoServerListAction;
	protected readonly DelayedAsyncAction<int> SendAnalyticsServerListAction;

	/// <summary>
	/// The sender and the ignored int parameter give this method the callback shape
	/// DelayedAsyncAction&lt;int&gt; takes.
	/// </summary>
	protected abstract Task SendVideoServerListAsync(DelayedAsyncAction<int> sender, int _,
		CancellationToken cancellationToken);

	protected abstract Task SendAnalyticsServerListAsync(DelayedAsyncAction<int> sender, int _, CancellationToken
		cancellationToken);

	protected abstract void OnVideoServerPermissionsChanged(RoleIdentity role, VideoServerId serverId,
		ServerPermissions permissions);

	protected abstract void OnAnalyticsServerPermissionsChanged(RoleIdentity role, AnalyticsServerId serverId,
		AnalyticsServerPermissions permissions);

	protected abstract void OnVideoServerRemoved(VideoServerId serverId);
	protected abstract void OnAnalyticsServerRemoved(AnalyticsServerId serverId);

	protected abstract void OnUserRemoved(UserIdentity user);
	protected abstract void OnRoleRelationsChanged(RoleGraphEntry role);
	protected abstract void OnRolePropertiesChanged(RoleDescription role);
	protected abstract void OnRoleLocalSecurityChanged(RoleLocalSecurity role);
	protected abstract void OnRoleRemoved(RoleIdentity role);
	protected abstract void OnUserPropertiesChanged(UserDescription user);
	protected abstract void OnUserLocalSecurityChanged(Domain.UsersConfig.UserLocalSecurity userLocalSecurity);

	protected NotificationsSubscription(IVideoServersConfigurationRepository videoServersRepository,
		IAnalyticsServersConfigurationRepository analyticsServersRepository,
		IVideoServersPermissionsService videoServersPermissionsService,
		IAnalyticsServersPermissionsService analyticsServersPermissionsService,
		IConnectedVideoServersWatcher connectedVideoServers, IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
		IConnectedUsersWatcher connectedUsers, IUsersRepository usersRepository, IRolesRepository rolesRepository,
		ServerSentEventSender sseSender, IWebApiReportersFactory reportersFactory, CancellationToken cancellationToken)
	{
		VideoServersRepository = videoServersRepository;
		AnalyticsServersRepository = analyticsServersRepository;
		VideoServersPermissionsService = videoServersPermissionsService;
		AnalyticsServersPermissionsService = analyticsServersPermissionsService;
		ConnectedVideoServers = connectedVideoServers;
		ConnectedAnalyticsServers = connectedAnalyticsServers;
		ConnectedUsers = connectedUsers;
		UsersRepository = usersRepository;
		RolesRepository = rolesRepository;
		SseSender = sseSender;
		ReportersFactory = reportersFactory;

		// A linked source has to be disposed, which DisposeAsync does as its last step.
		LifeTime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

		// The actions are created before the events are subscribed because the list-change
		// handlers call Invoke on them; an event raised before this point would find a null field.
		SendVideoServerListAction = new DelayedAsyncAction<int>(SendVideoServerListAsync, TimeSpan.FromSeconds(1));
		SendAnalyticsServerListAction =
			new DelayedAsyncAction<int>(SendAnalyticsServerListAsync, TimeSpan.FromSeconds(1));

		// Each subscription lets the watcher or repository keep this object alive until
		// DisposeAsync removes it.
		ConnectedVideoServers.ServersListChanged += ConnectedVideoServersOnServersListChanged;
		ConnectedAnalyticsServers.ServersListChanged += ConnectedAnalyticsServersOnServersListChanged;

		UsersRepository.UserRemoved += OnUserRemoved;
		UsersRepository.UserPropertiesChanged += OnUserPropertiesChanged;
		UsersRepository.UserLocalSecurityChanged += OnUserLocalSecurityChanged;

		RolesRepository.VideoServerPermissionsChanged += OnVideoServerPermissionsChanged;
		RolesRepository.AnalyticsServerPermissionsChanged += OnAnalyticsServerPermissionsChanged;
		RolesRepository.RoleRelationsChanged += OnRoleRelationsChanged;
		RolesRepository.RolePropertiesChanged += OnRolePropertiesChanged;
		RolesRepository.RoleLocalSecurityChanged += OnRoleLocalSecurityChanged;
		RolesRepository.RoleRemoved += OnRoleRemoved;

		VideoServersRepository.ServerRemoved += OnVideoServerRemoved;
		AnalyticsServersRepository.ServerRemoved += OnAnalyticsServerRemoved;
	}

	public virtual async ValueTask DisposeAsync()
	{
		// Only the first caller sees 0 and continues; repeated or concurrent calls return without
		// doing anything.
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
			return;

		// Cancelled before unsubscribing, so work observing LifeTime.Token is told to stop as
		// early as possible.
		LifeTime.Cancel();

		ConnectedVideoServers.ServersListChanged -= ConnectedVideoServersOnServersListChanged;
		ConnectedAnalyticsServers.ServersListChanged -= ConnectedAnalyticsServersOnServersListChanged;

		UsersRepository.UserRemoved -= OnUserRemoved;
		UsersRepository.UserPropertiesChanged -= OnUserPropertiesChanged;
		UsersRepository.UserLocalSecurityChanged -= OnUserLocalSecurityChanged;

		RolesRepository.VideoServerPermissionsChanged -= OnVideoServerPermissionsChanged;
		RolesRepository.AnalyticsServerPermissionsChanged -= OnAnalyticsServerPermissionsChanged;
		RolesRepository.RoleRelationsChanged -= OnRoleRelationsChanged;
		RolesRepository.RolePropertiesChanged -= OnRolePropertiesChanged;
		RolesRepository.RoleLocalSecurityChanged -= OnRoleLocalSecurityChanged;
		RolesRepository.RoleRemoved -= OnRoleRemoved;

		VideoServersRepository.ServerRemoved -= OnVideoServerRemoved;
		AnalyticsServersRepository.ServerRemoved -= OnAnalyticsServerRemoved;

		// Awaited after every handler is removed, so no list-change event can call Invoke on an
		// action that is already disposed.
		await Task.WhenAll(SendVideoServerListAction.DisposeAsync().AsTask(),
			SendAnalyticsServerListAction.DisposeAsync().AsTask());
		// Disposed only after the awaited action disposal, so the source stays valid for anything
		// still running during that await.
		LifeTime.Dispose();
	}

	/// <summary>
	/// Looks up all roles of the user with a search reporter that is disposed on return, and yields
	/// just their ids.
	/// </summary>
	protected static async Task<IReadOnlyList<RoleId>> GetRoleIdsAsync(UserId userId,
		IRolesRepository rolesRepository, IWebApiReportersFactory reportersFactory,
		CancellationToken cancellationToken)
	{
		using var rolesSearchReporter = reportersFactory.CreateSearchAllRolesForUserReporter();

		var roleIds =
			await RoleHelper.TryGetAllRolesForUserAsync(rolesRepository, userId, rolesSearchReporter, cancellationToken);
		// A null result from the Try lookup becomes an empty list, so callers cannot tell a failed
		// lookup from a user with no roles.
		if (roleIds == null)
			return Array.Empty<RoleId>();
		return roleIds.Select(r => r.Id).ToList();
	}

	private void ConnectedVideoServersOnServersListChanged(IConnectedServersWatcher<VideoServerId> sender,
		ServersListChangedArgs<ServerIdentity<VideoServerId>> args)
	{
		// The list is not sent here; the delayed action later runs SendVideoServerListAsync, with
		// 0 as its unused argument.
		SendVideoServerListAction.Invoke(0);
	}

	private void ConnectedAnalyticsServersOnServersListChanged(IConnectedServersWatcher<AnalyticsServerId> sender,
		ServersListChangedArgs<ServerIdentity<AnalyticsServerId>> args)
	{
		// Same hand-off as for video servers, through the analytics action.
		SendAnalyticsServerListAction.Invoke(0);
	}

	protected void SendUserRemoved(UserIdentity args)
	{
		// The first argument is the event name clients receive; the result of TryWriteObject is
		// ignored, so a failed write goes unreported.
		SseSender.TryWriteObject("user_removed", args);
	}

	/// <summary>
	/// Sends only the id of the removed video server under the event name "video_server_removed".
	/// </summary>
	protected void SendVideoServerRemoved(VideoServerId serverId) => SseSender.TryWriteObject("video_server_removed", serverId);

	protected void SendAnalyticsServerRemoved(AnalyticsServerId serverId) => SseSender.TryWriteObject(
		"analytics_server_removed", serverId);

	protected void SendUserProfileChanged(UserDescription args)
	{
		SseSender.TryWriteObject("user_properties_changed", args);
	}

	/// <summary>
	/// Maps the domain record to the SDK one, keeping the identity's id and user name; the nested
	/// Convert call resolves to the SubjectLocalSecurity overload below.
	/// </summary>
	protected static UserLocalSecurity Convert(Domain.UsersConfig.UserLocalSecurity value)
	{
		return new UserLocalSecurity(value.Identity.Id, value.Identity.UserName, Convert(value.LocalSecurity));
	}

	/// <summary>
	/// Copies the five flags one to one; their order must match the LocalSecurity constructor, or
	/// flags would land in the wrong fields.
	/// </summary>
	protected static LocalSecurity Convert(SubjectLocalSecurity value)
	{
		return new LocalSecurity(value.PutWatermark, value.ForbidSnapshots, value.ForbidArchiveExport,
			value.ForbidReports, value.ForbidSettings);
	}
}
