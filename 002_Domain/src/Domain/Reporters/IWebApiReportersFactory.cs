/*
 * Creates reporters for web API operations, each bound to the ids of the object being handled.
 * Most creators require an errors collector, while a few accept null, and some also take a log
 * level that defaults to Error. No creator here records the caller's member name. The file-scoped
 * aliases bind UserGroupId and UserId to the Shared types, although other namespaces are imported.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using UserGroupId = TelreRex.Enterprise.Domain.Shared.UserGroupId;
using UserId = TelreRex.Enterprise.Domain.Shared.UserId;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface IWebApiReportersFactory
{
    /// <summary>
    /// Gives holders of this factory the message strings without a separate dependency.
    /// </summary>
    ILocalization Localization { get; }

    ICommonReporter CreateCommonReporter(IErrorsCollector? errors = null);

    IGuardantErrorReporter CreateGuardantErrorReporter(IErrorsCollector? errors = null);

    /// <summary>
    /// Here errors is required, whereas the common and Guardant reporters above accept null.
    /// </summary>
    IRepositoryReporter CreateRepositoryReporter(IErrorsCollector errors);

    IConnectAnalyticsServerReporter CreateConnectAnalyticsServerReporter(ServerAddress address, IErrorsCollector errors);

    IConfigGroupOperationReporter CreateConfigGroupOperationReporter(ConfigGroupId groupId, IErrorsCollector errors);

    IAddConfigGroupReporter CreateAddConfigGroupOperationReporter(IErrorsCollector errors);

    IAddRoleEntryReporter CreateAddRoleEntryReporter(ConfigGroupId groupId, RoleId roleId, IErrorsCollector errors);

    IRoleEntryOperationReporter CreateRoleEntryOperationReporter(ConfigGroupId groupId, RoleId roleId, IErrorsCollector errors);

    ITriggerOperationReporter CreateTriggerOperationReporter(ConfigGroupId groupId, TriggerId triggerId, IErrorsCollector errors);

    IAddTriggerReporter CreateAddTriggerReporter(ConfigGroupId groupId, IErrorsCollector errors);

    IRoleOperationReporter CreateRoleOperationReporter(RoleId roleId, IErrorsCollector errors);

    /// <summary>
    /// The plural form takes no id and lets the caller choose the log level.
    /// </summary>
    IRolesOperationReporter CreateRolesOperationReporter(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error);

    /// <summary>
    /// roleId is nullable, so the reporter can be created with no role id at all. The same pattern
    /// appears below for to-do list writes, user groups and users.
    /// </summary>
    ICreateOrUpdateRoleReporter CreateCreateOrUpdateRoleReporter(RoleId? roleId, IErrorsCollector errors);

    IServerOperationReporter<TServerId> CreateServerOperationReporter<TServerId>(TServerId serverId, IErrorsCollector errors,
        LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    IServersOperationReporter<TServerId> CreateServersOperationReporter<TServerId>(IErrorsCollector errors,
        LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    /// <summary>
    /// Two overloads: this one is keyed by server only, the next one by user and server; both
    /// accept a null collector.
    /// </summary>
    IServerPermissionsOperationReporter<TServerId> CreateServerPermissionsOperationReporter<TServerId>(TServerId serverId,
        IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    IServerPermissionsOperationReporter<TServerId> CreateServerPermissionsOperationReporter<TServerId>(UserId userId,
        TServerId serverId, IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    /// <summary>
    /// Keyed by both user and server; the plural composition reporter below takes neither id.
    /// </summary>
    IServerPermissionsCompositionReporter<TServerId> CreateServerPermissionsCompositionReporter<TServerId>(UserId userId,
        TServerId serverId, IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    IServersPermissionsCompositionReporter<TServerId> CreateServersPermissionsCompositionReporter<TServerId>(
        IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    IServersPermissionsOperationReporter<TServerId> CreateServersPermissionsOperationReporter<TServerId>(
        IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    IFileOperationReporter CreateFileOperationReporter(IErrorsCollector errors);

    IToDoListReadOperationReporter CreateToDoListReadOperationReporter(ToDoListId toDoListId, IErrorsCollector errors);

    /// <summary>
    /// Unlike the read and remove reporters, the write reporter accepts a null to-do list id.
    /// </summary>
    IToDoListWriteOperationReporter CreateToDoListWriteOperationReporter(ToDoListId? toDoListId, IErrorsCollector errors);

    IRemoveToDoListReporter CreateRemoveToDoListReporter(ToDoListId toDoListId, IErrorsCollector errors);

    ISearchAllRolesForUserReporter CreateSearchAllRolesForUserReporter(IErrorsCollector? errors = null,
        LogLevel logLevel = LogLevel.Error);

    /// <summary>
    /// Returns the ordinary server operation reporter type, but it also takes the user id and has
    /// no log level parameter.
    /// </summary>
    IServerOperationReporter<TServerId> CreateServerOperationAuditReporter<TServerId>(UserId userId, TServerId serverId,
        IErrorsCollector errors)
        where TServerId : IServerId;

    /// <summary>
    /// TServerId appears only as the parameter type, so the returned reporter is not generic.
    /// </summary>
    IAddConfigurationReporter CreateAddConfigurationReporter<TServerId>(TServerId serverId, IErrorsCollector errors)
        where TServerId : IServerId;

    IServerConfigurationReporter CreateServerConfigurationReporter<TServerId>(TServerId serverId, IErrorsCollector errors)
        where TServerId : IServerId;

    /// <summary>
    /// The overloads select the user by id or by plain string name; both accept a null collector
    /// and a log level.
    /// </summary>
    IUserOperationReporter CreateUserOperationReporter(UserId userId, IErrorsCollector? errors = null,
        LogLevel logLevel = LogLevel.Error);

    IUserOperationReporter CreateUserOperationReporter(string userName, IErrorsCollector? errors = null,
        LogLevel logLevel = LogLevel.Error);

    IUserGroupOperationReporter CreateUserGroupOperationReporter(UserGroupId? userGroupId, IErrorsCollector errors);

    IDeleteUserGroupReporter CreateDeleteUserGroupReporter(UserGroupId userGroupId, IErrorsCollector errors);

    ICreateOrUpdateUserGroupReporter CreateCreateOrUpdateUserGroupReporter(UserGroupId? userGroupId, IErrorsCollector errors);

    ICreateOrUpdateUserReporter CreateCreateOrUpdateUserReporter(UserId? userId, IErrorsCollector errors);

    IUsersOperationReporter CreateUsersOperationReporter(IErrorsCollector errors);

    IMoveUserToGroupReporter CreateMoveUserToGroupReporter(UserId userId, UserGroupId groupId, IErrorsCollector errors);

    IEventsHandlingHistoryReporter CreateEventsHandlingHistoryReporter(IErrorsCollector errors);

    IQueryBuilderReporter CreateQueryBuilderReporter(IErrorsCollector errors);

    /// <summary>
    /// Takes no server id; the server kind comes only from the type argument.
    /// </summary>
    IServerPropertiesReaderReporter<TServerId> CreateServerPropertiesReaderReporter<TServerId>(
        IErrorsCollector? errors = null, LogLevel logLevel = LogLevel.Error)
        where TServerId : IServerId;

    IChannelReservingConfigReporter CreateChannelReservingConfigReporter(IErrorsCollector errors);

    ICreateTokenReporter CreateTokenReporter(IErrorsCollector errors);

    /// <summary>
    /// Binds the reporter to one user and one server, and that server must be a video server, not
    /// just any IServerId.
    /// </summary>
    ISendApproveReporter CreateSendApproveReporter(UserId userId, VideoServerId serverId, IErrorsCollector errors);
}
