/*
 * Builds logging reporters for event handling. Each one gets a fresh ILogger and a logging scope
 * that tags its entries with the calling method and the ids involved. Most reporters share the
 * "EventsHandling" category, the dispatcher and events-source loggers use dotted sub-categories
 * under it, and CreateCommonLogger takes its category from its type argument. Each method opens
 * its scope and passes it to the new reporter as logScope without disposing it here.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Reporters;
using EHDI = TelreRex.Enterprise.Domain.EventsHandling;

namespace TelreRex.Enterprise.Localization;

public class HandlingEventsReportersFactory: IHandlingEventsReportersFactory
{
	public HandlingEventsReportersFactory(ILoggerFactory loggerFactory)
	{
		_loggerFactory = loggerFactory;
		// Created once per factory, so every read of Localization returns the same instance.
		Localization = new Reporters.Localization();
	}

	private ILoggerFactory _loggerFactory;
	/// <summary>
	/// Shared category for most reporters here. The dotted names used by the dispatcher and
	/// events-source loggers start with it, so a logging filter rule on this prefix also covers
	/// them.
	/// </summary>
	private const string LoggerName = "EventsHandling";
	public ILocalization Localization { get; }
	public EHDI.IHandlingEventsDispatcherLogger CreateDispatcherLogger() 
		=> new HandlingEventsDispatcherLogger(_loggerFactory.CreateLogger("EventsHandling.Dispatcher"));

	public Domain.UsersConfig.ISearchAllUsersForRoleReporter CreateSearchAllUsersForRoleReporter(
		Domain.Shared.RoleId roleId,
		LogLevel logLevel = LogLevel.Error, string method = "")
	{
		var logger = _loggerFactory.CreateLogger(LoggerName);
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
			["RoleId"] = roleId,
		});
		// Passes errors: null, so no collector is attached. The parameter has no CallerMemberName,
		// so Method stays empty unless the caller passes a name.
		return new SearchAllUsersForRoleReporter(roleId, logger, errors: null,
			logLevel: logLevel, logScope: scope);
	}

	/// <summary>
	/// This overload and the next differ in the identity put into the scope: UserId here, UserName
	/// there. Only this one fills method from the caller's member name automatically.
	/// </summary>
	public Domain.UsersConfig.IUserOperationReporter CreateUserOperationReporter(
		Domain.Shared.UserId userId,
		LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = _loggerFactory.CreateLogger(LoggerName);
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
			["UserId"] = userId,
		});
		return new UserOperationReporter(logger, logLevel: logLevel, logScope: scope);
	}

	public Domain.UsersConfig.IUserOperationReporter CreateUserOperationReporter(
		Domain.Shared.UserName userName,
		LogLevel logLevel = LogLevel.Error, string method = "")
	{
		var logger = _loggerFactory.CreateLogger(LoggerName);
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
			["UserName"] = userName,
		});
		return new UserOperationReporter(logger, logLevel: logLevel, logScope: scope);
	}

	public IRepositoryReporter CreateRepositoryReporter(
		LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		var logger = _loggerFactory.CreateLogger(LoggerName);
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["Method"] = method,
		});
		// Like the other reporters in this class, it gets no errors collector and relies on the
		// scope and log level alone.
		return new RepositoryReporter(logger, errors: null, logLevel: logLevel, logScope: scope);
	}

	public Domain.Servers.Connection.IEventsSourceLogger CreateEventsSourceLogger<TServerId>(TServerId serverId)
		where TServerId : Domain.Shared.IServerId
	{
		var logger = _loggerFactory.CreateLogger("EventsHandling.EventsSource");
		var scope = logger.BeginScope(new Dictionary<string, object?>()
		{
			["ServerId"] = serverId,
		});
		return new EventsStreamLogger(logger, scope);
	}

	/// <summary>
	/// Unlike the other reporters in this class, this one accepts a caller-supplied
	/// IErrorsCollector and passes it through unchanged.
	/// </summary>
	public EHDI.IEventsHandlingReporter CreateEventsHandlingReporter(Domain.Shared.EventsHandling.HandlingEventId eventId,
		Domain.Shared.UserId? userId, IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error,
		[System.Runtime.CompilerServices.CallerMemberName]string method = "")
	{
		var logger = _loggerFactory.CreateLogger(LoggerName);
		var dictionary = new Dictionary<string, object?>()
		{
			["Method"] = method,
			["EventId"] = eventId,
		};
		// UserId is added only when present, so the scope omits the key rather than holding a null
		// value.
		if (userId.HasValue)
			dictionary.Add("UserId", userId.Value);
		var scope = logger.BeginScope(dictionary);
		return new EventsHandlingReporter(logger, errors, logLevel: logLevel, logScope: scope);
	}

	public ICommonReporter CreateCommonLogger<T>(string connectionId, LogLevel logLevel = LogLevel.Error, [System.Runtime.CompilerServices.CallerMemberName] string method = "")
	{
		// The category comes from T rather than LoggerName, so these entries group under the
		// calling type. connectionId tags the scope alongside the method name.
		var logger = _loggerFactory.CreateLogger<T>();
		var dictionary = new Dictionary<string, object?>()
		{
			["Method"] = method,
			["ConnectionId"] = connectionId,
		};
		var scope = logger.BeginScope(dictionary);
		return new CommonReporter(logger, errors: null, logLevel: logLevel, logScope: scope);
	}
}
