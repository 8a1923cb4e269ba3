/*
 * Creates reporters and loggers whose ILogger category is the type argument T, so entries group by
 * the service that asked for them. Most methods open a scope holding the calling method name and
 * the relevant id, then pass that scope and an optional IErrorsCollector to a new reporter. The
 * watcher and LDAP loggers get no scope. The constructor is protected, so instances come from the
 * static Create or from TestsReportersFactory<T>, which adds test-only reporters and hides Create
 * with its own version.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Reporters;
using DSC = TelreRex.Enterprise.Domain.Servers.Config;
using DSCn = TelreRex.Enterprise.Domain.Servers.Connection;
using DCR = TelreRex.Enterprise.Domain.ChannelsReserving;
using DEH = TelreRex.Enterprise.Domain.EventsHandling;
using DUC = TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Localization;

public class ServiceReportersFactory<T>: IReportersFactory
{
	/// <summary>
	/// Protected so that outside code goes through Create and only subclasses can chain to it.
	/// </summary>
	protected ServiceReportersFactory(ILoggerFactory loggerFactory)
	{
		LoggerFactory = loggerFactory;
	}
	/// <summary>
	/// Shared by every factory method here and by subclasses. Each call asks it for a new
	/// ILogger&lt;T&gt;.
	/// </summary>
	protected readonly ILoggerFactory LoggerFactory;
	public static IReportersFactory Create(ILoggerFactory loggerFactory)
	{
		return new ServiceReportersFactory<T>(loggerFactory);
	}

	/// <summary>
	/// No scope is opened. Instead of a single collector, the logger receives a function from a
	/// video server id to its IErrorsCollector.
	/// </summary>
	public DSCn.IVideoServersWatcherLogger CreateVideoServersWatcherLogger(Func<Domain.Shared.VideoServerId, IErrorsCollector> getOrCreateFor)
	{
		return new VideoServersWatcherLogger(LoggerFactory.CreateLogger<T>(), getOrCreateFor);
	}

	/// <summary>
	/// Same shape as the video servers logger, keyed by analytics server id instead.
	/// </summary>
	public Domain.Servers.Connection.IAnalyticsServersWatcherLogger CreateAnalyticsServersWatcherLogger(Func<Domain.Shared.AnalyticsServerId, IErrorsCollector> getOrCreateFor)
	{
		return new AnalyticsServersWatcherLogger(LoggerFactory.CreateLogger<T>(), getOrCreateFor);
	}

	public Domain.ChannelsReserving.IChannelsReservingSwitchOperationLogger CreateChannelsReservingSwitchOperationLogger(
		Domain.Shared.ChannelId<Domain.Shared.VideoServerId> reservedChannel)
	{
		// The reserved channel goes to the logger directly and is also placed in the scope under
		// ReservedChannel.
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["ReservedChannel"] = reservedChannel,
		});
		return new ChannelsReservingSwitchOperationLogger(reservedChannel, logger, scope);
	}

	public Domain.Servers.Connection.IConnectedUsersWatcherLogger CreateConnectedUsersWatcherLogger(
		Domain.Shared.VideoServerId serverId)
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["ServerId"] = serverId,
		});
		return new ConnectedUsersWatcherLogger(logger, scope);
	}

	/// <summary>
	/// Uses the T-categorized logger without any scope, so no Method key is attached.
	/// </summary>
	public DUC.ILdapLogger CreateLdapLogger()
	{
		var logger = LoggerFactory.CreateLogger<T>();
		return new LdapLogger(logger);
	}

	#region ICommonReporter etc.

	/// <summary>
	/// When method is omitted, CallerMemberName fills it with the caller's name. For example, a
	/// call from a method named Load puts Method = Load into the scope.
	/// </summary>
	public ICommonReporter CreateCommonReporter(IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error,
		[System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		// errors may be null and is passed to the reporter as given. logLevel defaults to Error,
		// as in every method with that parameter here.
		return new CommonReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	public IRepositoryReporter CreateRepositoryReporter(IErrorsCollector? errors = null,
		LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new RepositoryReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	public IGuardantErrorReporter CreateGuardantErrorReporter(IErrorsCollector? errors = null,
		LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new GuardantErrorReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	public DUC.ISearchAllRolesForUserReporter CreateSearchAllRolesForUserReporter(
		Domain.Shared.UserId userId,
		IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
			["UserId"] = userId,
		});
		return new SearchAllRolesForUserReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	/// <summary>
	/// Generic over the server id type, so one method serves every IServerId kind. The id goes into
	/// the scope under ServerId, and TId carries through to the reporter's type.
	/// </summary>
	public DUC.IServerOperationReporter<TId> CreateServerOperationReporter<TId>(TId serverId, 
		IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error,
		[System.Runtime.CompilerServices.CallerMemberName] string method = "")
		where TId: Domain.Shared.IServerId
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
			["ServerId"] = serverId,
		});
		return new ServerOperationReporter<TId>(logger, errors, logLevel: logLevel, logScope: scope);
	}

	public DSC.IServerConfigurationReporter CreateServerConfigurationReporter(IErrorsCollector? errors = null,
		LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new ServerConfigurationReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	public DCR.IChannelReservingReporter CreateChannelReservingReporter(IErrorsCollector? errors = null,
		LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new ChannelReservingReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	public DCR.IChannelSettingsReaderWriterReporter CreateChannelSettingsReaderWriterReporter(IErrorsCollector? errors = null,
		LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new ChannelSettingsReaderWriterReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	public DUC.IUserOperationReporter CreateUserOperationReporter(
		Domain.Shared.UserName userName,
		IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
			["UserName"] = userName,
		});
		return new UserOperationReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	/// <summary>
	/// Unlike most methods here, method has no CallerMemberName, so it stays empty unless passed.
	/// roleId goes to the reporter as well as into the scope.
	/// </summary>
	public DUC.ISearchAllUsersForRoleReporter CreateSearchAllUsersForRoleReporter(Domain.Shared.RoleId roleId,
		IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
			["RoleId"] = roleId,
		});
		return new SearchAllUsersForRoleReporter(roleId, logger, errors, logLevel: logLevel, logScope: scope);
	}

	/// <summary>
	/// The group name is placed into the scope under UserGroupName as given, with no check for null
	/// or empty.
	/// </summary>
	public DUC.IUserGroupOperationReporter CreateUserGroupOperationReporter(
		string userGroupName,
		IErrorsCollector? errors = null,
		LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
			["UserGroupName"] = userGroupName,
		});
		return new UserGroupOperationReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	/// <summary>
	/// Same pattern as CreateServerOperationReporter, but method lacks CallerMemberName and
	/// defaults to empty.
	/// </summary>
	public DUC.IServerPermissionsCompositionReporter<TServerId> 
		CreateServerPermissionsCompositionReporter<TServerId>(
			TServerId serverId,
			IErrorsCollector? errors = null, 
			LogLevel logLevel = LogLevel.Error,
			string method = "")
		where TServerId: Domain.Shared.IServerId
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
			["ServerId"] = serverId,
		});
		return new ServerPermissionsCompositionReporter<TServerId>(logger, errors, logLevel: logLevel, logScope: scope);
	}
	#endregion
}

/// <summary>
/// Adds test-only reporters on top of all the base class's reporters, sharing its T-categorized
/// logger factory.
/// </summary>
public class TestsReportersFactory<T>: ServiceReportersFactory<T>, ITestsReportersFactory
{
	/// <summary>
	/// Private, so the Create below is the only way to build one.
	/// </summary>
	private TestsReportersFactory(ILoggerFactory loggerFactory) : base(loggerFactory)
	{
	}

	/// <summary>
	/// The new modifier hides the base Create. ServiceReportersFactory&lt;T&gt;.Create still
	/// returns the base type, so callers needing the test reporters must call this one.
	/// </summary>
	public static new ITestsReportersFactory Create(ILoggerFactory loggerFactory)
	{
		return new TestsReportersFactory<T>(loggerFactory);
	}

	#region test only reporters

	/// <summary>
	/// The test reporters take no logLevel. Only this one fills method from the caller
	/// automatically; the others below leave it empty unless passed.
	/// </summary>
	public IQueryBuilderReporter CreateQueryBuilderReporter(IErrorsCollector? errors = null, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new QueryBuilderReporter(logger, errors, logScope: scope);
	}

	public DEH.IEventsHandlingHistoryReporter CreateEventsHandlingHistoryReporter(
		IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new EventsHandlingHistoryReporter(logger, errors, logScope: scope);
	}

	public DEH.IToDoListWriteOperationReporter CreateToDoListWriteOperationReporter(IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new ToDoListWriteOperationReporter(logger, errors, logScope: scope);
	}

	public DEH.IAddTriggerReporter CreateAddTriggerReporter(IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new AddTriggerReporter(logger, errors, logScope: scope);
	}

	public DEH.IAddRoleEntryReporter CreateAddRoleEntryReporter(IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new AddRoleEntryReporter(logger, errors, logScope: scope);
	}

	public DEH.IAddConfigGroupReporter CreateAddConfigGroupOperationReporter(IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new AddConfigGroupOperationReporter(logger, errors, logScope: scope);
	}

	public DEH.IConfigGroupOperationReporter CreateConfigGroupOperationReporter(IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new ConfigGroupOperationReporter(logger, errors, logScope: scope);
	}

	public DUC.ICreateOrUpdateRoleReporter CreateCreateOrUpdateRoleReporter(IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new CreateOrUpdateRoleReporter(logger, errors, logScope: scope);
	}

	public DEH.IRoleEntryOperationReporter CreateRoleEntryOperationReporter(IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new RoleEntryOperationReporter(logger, errors, logScope: scope);
	}

	public DEH.ITriggerOperationReporter CreateTriggerOperationReporter(IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new TriggerOperationReporter(logger, errors, logScope: scope);
	}

	/// <summary>
	/// Follows the rest of this region: the scope holds only the method name, errors is passed
	/// through, and there is no level argument.
	/// </summary>
	public DEH.IRemoveToDoListReporter CreateRemoveToDoListReporter(IErrorsCollector? errors = null, string method = "")
	{
		var logger = LoggerFactory.CreateLogger<T>();
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		return new RemoveToDoListReporter(logger, errors, logScope: scope);
	}
	#endregion
}
