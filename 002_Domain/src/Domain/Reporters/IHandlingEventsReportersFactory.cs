/*
 * Creates the reporters and loggers used by event handling, each tied to what it reports on, such
 * as a role, user, server or event. The log level defaults to Error.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using UserId = TelreRex.Enterprise.Domain.Shared.UserId;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface IHandlingEventsReportersFactory
{
    ILocalization Localization { get; }

    IHandlingEventsDispatcherLogger CreateDispatcherLogger();

    /// <summary>
    /// method has no CallerMemberName here, so it stays empty unless passed; the same holds for the
    /// UserName overload below.
    /// </summary>
    ISearchAllUsersForRoleReporter CreateSearchAllUsersForRoleReporter(RoleId roleId,
        LogLevel logLevel = LogLevel.Error, string method = "");

    IUserOperationReporter CreateUserOperationReporter(UserId userId,
        LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "");

    IUserOperationReporter CreateUserOperationReporter(UserName userName,
        LogLevel logLevel = LogLevel.Error, string method = "");

    IRepositoryReporter CreateRepositoryReporter(LogLevel logLevel = LogLevel.Error,
        [CallerMemberName] string method = "");

    IEventsSourceLogger CreateEventsSourceLogger<TServerId>(TServerId serverId)
        where TServerId : IServerId;

    /// <summary>
    /// userId and errors are optional; errors lets a caller pass an existing IErrorsCollector.
    /// </summary>
    IEventsHandlingReporter CreateEventsHandlingReporter(HandlingEventId eventId,
        UserId? userId = null, IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error,
        [CallerMemberName] string method = "");

    ICommonReporter CreateCommonLogger<T>(string connectionId, LogLevel logLevel = LogLevel.Error,
        [CallerMemberName] string method = "");
}
