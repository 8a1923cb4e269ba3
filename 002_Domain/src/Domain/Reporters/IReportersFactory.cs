/*
 * Creates reporters and loggers for domain operations, one creator per reporter interface. Most
 * creators take an optional errors collector, a log level that defaults to Error and a method
 * name. Callers usually omit the method name, and the compiler then fills it in.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface IReportersFactory
{
    /// <summary>
    /// The logger gets a function from server id to errors collector rather than a single
    /// collector, so it can obtain a collector for each video server it watches.
    /// </summary>
    IVideoServersWatcherLogger CreateVideoServersWatcherLogger(Func<VideoServerId, IErrorsCollector> getOrCreateFor);

    IAnalyticsServersWatcherLogger CreateAnalyticsServersWatcherLogger(Func<AnalyticsServerId, IErrorsCollector> getOrCreateFor);

    /// <summary>
    /// Bound to one reserved channel, identified by its video server and channel index.
    /// </summary>
    IChannelsReservingSwitchOperationLogger CreateChannelsReservingSwitchOperationLogger(ChannelId<VideoServerId> reservedChannel);

    IConnectedUsersWatcherLogger CreateConnectedUsersWatcherLogger(VideoServerId serverId);

    ILdapLogger CreateLdapLogger();

    /// <summary>
    /// When method is omitted, CallerMemberName fills it with the calling member's name at compile
    /// time; errors may stay null.
    /// </summary>
    ICommonReporter CreateCommonReporter(IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error,
        [CallerMemberName] string method = "");

    IRepositoryReporter CreateRepositoryReporter(IErrorsCollector? stuff = null,
        LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "");

    IGuardantErrorReporter CreateGuardantErrorReporter(IErrorsCollector? errors = null,
        LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "");

    ISearchAllRolesForUserReporter CreateSearchAllRolesForUserReporter(UserId userId,
        IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "");

    /// <summary>
    /// operationName takes the caller's member name; TId must implement IServerId.
    /// </summary>
    IServerOperationReporter<TId> CreateServerOperationReporter<TId>(TId serverId,
        IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error,
        [CallerMemberName] string operationName = "")
        where TId : IServerId;

    IServerConfigurationReporter CreateServerConfigurationReporter(IErrorsCollector? stuff = null,
        LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "");

    IChannelReservingReporter CreateChannelReservingReporter(IErrorsCollector? errors = null,
        LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "");

    IChannelSettingsReaderWriterReporter CreateChannelSettingsReaderWriterReporter(IErrorsCollector? errors = null,
        LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "");

    IUserOperationReporter CreateUserOperationReporter(UserName userName,
        IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "");

    /// <summary>
    /// Unlike most creators here, method has no CallerMemberName attribute, so it stays empty
    /// unless the caller passes it.
    /// </summary>
    ISearchAllUsersForRoleReporter CreateSearchAllUsersForRoleReporter(RoleId roleId,
        IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, string method = "");

    IUserGroupOperationReporter CreateUserGroupOperationReporter(string userGroupName,
        IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error, [CallerMemberName] string method = "");

    /// <summary>
    /// As with the role search above, method is empty unless passed; TServerId must implement
    /// IServerId.
    /// </summary>
    IServerPermissionsCompositionReporter<TServerId> CreateServerPermissionsCompositionReporter<TServerId>(
        TServerId serverId,
        IErrorsCollector? errors = null,
        LogLevel logLevel = LogLevel.Error,
        string method = "")
        where TServerId : IServerId;
}
