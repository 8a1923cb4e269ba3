/*
 * Builds logging reporters for web API requests. Each factory method creates a logger under
 * category T and opens a logging scope holding details of the current HTTP request plus the
 * identifiers that matter to the operation. It then passes the logger, the caller's error
 * collector, a log level and that open scope to a new reporter. All the methods share one helper,
 * BeginWebRequestScope, which reads the HttpContext captured when the factory was built, so every
 * reporter from one factory instance describes the same request. Nothing is cached between calls:
 * each call gives a fresh logger, a fresh scope and a fresh reporter.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Reporters;
using System;
using System.Collections.Generic;
using UserGroupId = TelreRex.Enterprise.Domain.Shared.UserGroupId;
using UserId = TelreRex.Enterprise.Domain.Shared.UserId;

namespace TelreRex.Enterprise.Localization
{
    /// <summary>
    /// Implements both the typed and the untyped factory interface with one set of members, so one
    /// instance can serve callers of either. The type argument T only chooses the logger category
    /// passed to CreateLogger&lt;T&gt;, so all reporters from this factory log under the same
    /// category.
    /// </summary>
    public class WebApiReportersFactory<T> : ITypedWebApiReportersFactory<T>, IWebApiReportersFactory
    {
        /// <summary>
        /// Supplies a new ILogger for category T on every Create call; the factory never keeps the
        /// loggers it makes.
        /// </summary>
        private ILoggerFactory loggerFactory;

        /// <summary>
        /// Created once per factory in the constructor and exposed to callers; none of the reporter
        /// methods in this class read it.
        /// </summary>
        public ILocalization Localization { get; }

        /// <summary>
        /// Read from the accessor once, at construction, not on each call, and every later scope
        /// uses this snapshot. The factory must therefore be created while a request is in
        /// progress: if the accessor returns null, BeginWebRequestScope dereferences it on the
        /// first Create call and throws NullReferenceException.
        /// </summary>
        private HttpContext HttpContext { get; }

        public WebApiReportersFactory(ILoggerFactory loggerFactory, IHttpContextAccessor httpContextAccessor)
        {
            this.loggerFactory = loggerFactory;
            Localization = new Reporters.Localization();
            HttpContext = httpContextAccessor.HttpContext;
        }

        /// <summary>
        /// The plainest form shared by most methods: a logger, a scope with only the request
        /// fields, and a reporter fixed at LogLevel.Error. Methods that take identifiers differ
        /// only in what their append callback adds to the scope.
        /// </summary>
        public TelreRex.Enterprise.Domain.Reporters.ICommonReporter CreateCommonReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // The scope opens here, before the reporter exists, and is still open when this method
            // returns. The factory keeps no reference to it, so ending the scope depends on
            // whoever holds the reporter.
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new CommonReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public TelreRex.Enterprise.Domain.Reporters.IGuardantErrorReporter CreateGuardantErrorReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new GuardantErrorReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public TelreRex.Enterprise.Domain.Reporters.IRepositoryReporter CreateRepositoryReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new RepositoryReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public TelreRex.Enterprise.Domain.Servers.Connection.IConnectAnalyticsServerReporter CreateConnectAnalyticsServerReporter(ServerAddress address, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // The lambda runs synchronously inside BeginWebRequestScope, so Address is in the
            // dictionary before the scope begins. The value is stored as object, and how it is
            // rendered is left to the logging provider.
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("Address", address));
            return new ConnectAnalyticsServerReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IConfigGroupOperationReporter CreateConfigGroupOperationReporter(ConfigGroupId groupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("GroupId", groupId));
            return new ConfigGroupOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IAddConfigGroupReporter CreateAddConfigGroupOperationReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new AddConfigGroupOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IAddRoleEntryReporter CreateAddRoleEntryReporter(ConfigGroupId groupId, RoleId roleId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            // Keys are added in this order. Dictionary.Add throws on an existing key, so these
            // names must differ from each other and from the five request keys: RequestMethod,
            // RequestPath, User, UserAddress and TraceIdentifier.
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                state.Add("GroupId", groupId);
                state.Add("RoleId", roleId);
            });
            return new AddRoleEntryReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IRoleEntryOperationReporter CreateRoleEntryOperationReporter(ConfigGroupId groupId, RoleId roleId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                state.Add("GroupId", groupId);
                state.Add("RoleId", roleId);
            });
            return new RoleEntryOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public ITriggerOperationReporter CreateTriggerOperationReporter(ConfigGroupId groupId, TriggerId triggerId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                state.Add("GroupId", groupId);
                state.Add("TriggerId", triggerId);
            });
            return new TriggerOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IAddTriggerReporter CreateAddTriggerReporter(ConfigGroupId groupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("GroupId", groupId));
            return new AddTriggerReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IRoleOperationReporter CreateRoleOperationReporter(RoleId roleId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("RoleId", roleId));
            return new RoleOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// One of the methods that forward the caller's logLevel to the reporter; most others fix
        /// the level at Error. Calling it without the argument also gives Error.
        /// </summary>
        public IRolesOperationReporter CreateRolesOperationReporter(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new RolesOperationReporter(logger, errors, logLevel, webRequestScope);
        }

        /// <summary>
        /// roleId is nullable, so the default compared against on the next lines is null.
        /// </summary>
        public ICreateOrUpdateRoleReporter CreateCreateOrUpdateRoleReporter(RoleId? roleId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                // The test runs inside the callback. A null roleId gives a scope with only the
                // request keys, while any value adds RoleId, stored as the boxed nullable value.
                if (roleId != default)
                {
                    state.Add("RoleId", roleId);
                }
            });
            return new CreateOrUpdateRoleReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// ServerId is stored as object, so a value-type TServerId is boxed when it is added. The
        /// caller's logLevel is forwarded unchanged.
        /// </summary>
        public TelreRex.Enterprise.Domain.UsersConfig.IServerOperationReporter<TServerId> CreateServerOperationReporter<TServerId>(TServerId serverId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("ServerId", serverId));
            return new ServerOperationReporter<TServerId>(logger, errors, logLevel, webRequestScope);
        }

        public IServersOperationReporter<TServerId> CreateServersOperationReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new ServersOperationReporter<TServerId>(logger, errors, logLevel, webRequestScope);
        }

        public IServerPermissionsOperationReporter<TServerId> CreateServerPermissionsOperationReporter<TServerId>(TServerId serverId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("ServerId", serverId));
            return new ServerPermissionsOperationReporter<TServerId>(logger, errors, logLevel, webRequestScope);
        }

        /// <summary>
        /// Overload of the method above that also tags the scope with UserId, added before
        /// ServerId. Both overloads build the same reporter type and forward logLevel.
        /// </summary>
        public TelreRex.Enterprise.Domain.UsersConfig.IServerPermissionsOperationReporter<TServerId> CreateServerPermissionsOperationReporter<TServerId>(UserId userId, TServerId serverId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                state.Add("UserId", userId);
                state.Add("ServerId", serverId);
            });
            return new ServerPermissionsOperationReporter<TServerId>(logger, errors, logLevel, webRequestScope);
        }

        public IServerPermissionsCompositionReporter<TServerId> CreateServerPermissionsCompositionReporter<TServerId>(UserId userId, TServerId serverId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                state.Add("UserId", userId);
                state.Add("ServerId", serverId);
            });
            return new ServerPermissionsCompositionReporter<TServerId>(logger, errors, logLevel, webRequestScope);
        }

        public IServersPermissionsCompositionReporter<TServerId> CreateServersPermissionsCompositionReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new ServersPermissionsCompositionReporter<TServerId>(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IServersPermissionsOperationReporter<TServerId> CreateServersPermissionsOperationReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new ServersPermissionsOperationReporter<TServerId>(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IFileOperationReporter CreateFileOperationReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new FileOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IToDoListReadOperationReporter CreateToDoListReadOperationReporter(ToDoListId toDoListId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("ToDoListId", toDoListId));
            return new ToDoListReadOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IToDoListWriteOperationReporter CreateToDoListWriteOperationReporter(ToDoListId? toDoListId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = toDoListId == default
                ? BeginWebRequestScope(logger, HttpContext)
                : BeginWebRequestScope(logger, HttpContext, state => state.Add("ToDoListId", toDoListId));
            return new ToDoListWriteOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IRemoveToDoListReporter CreateRemoveToDoListReporter(ToDoListId toDoListId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("ToDoListId", toDoListId));
            return new RemoveToDoListReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public ISearchAllRolesForUserReporter CreateSearchAllRolesForUserReporter(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new SearchAllRolesForUserReporter(logger, errors, logLevel, webRequestScope);
        }

        /// <summary>
        /// The declared return type is the general IServerOperationReporter&lt;TServerId&gt;, but
        /// the instance is a ServerOperationAuditReporter, so callers cannot tell the two apart by
        /// the declared type alone.
        /// </summary>
        public IServerOperationReporter<TServerId> CreateServerOperationAuditReporter<TServerId>(UserId userId, TServerId serverId, IErrorsCollector errors) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                state.Add("UserId", userId);
                state.Add("ServerId", serverId);
            });
            return new ServerOperationAuditReporter<TServerId>(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// TServerId appears only as the ServerId scope value; the reporter it returns is not
        /// generic.
        /// </summary>
        public IAddConfigurationReporter CreateAddConfigurationReporter<TServerId>(TServerId serverId, IErrorsCollector errors) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("ServerId", serverId));
            return new AddConfigurationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IServerConfigurationReporter CreateServerConfigurationReporter<TServerId>(TServerId serverId, IErrorsCollector errors) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("ServerId", serverId));
            return new ServerConfigurationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// Unlike the nullable-id methods, this always adds UserId, whatever value it holds.
        /// </summary>
        public IUserOperationReporter CreateUserOperationReporter(UserId userId, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("UserId", userId));
            return new UserOperationReporter(logger, errors, logLevel, webRequestScope);
        }

        /// <summary>
        /// Overload keyed by name rather than id. A null userName selects the scope without a
        /// UserName key, while any non-null string, including an empty one, is added as it is.
        /// </summary>
        public IUserOperationReporter CreateUserOperationReporter(string userName, IErrorsCollector errors, LogLevel logLevel = LogLevel.Error)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = userName == default
                ? BeginWebRequestScope(logger, HttpContext)
                : BeginWebRequestScope(logger, HttpContext, state => state.Add("UserName", userName));
            return new UserOperationReporter(logger, errors, logLevel, webRequestScope);
        }

        /// <summary>
        /// Same nullable pattern as the role methods: a null userGroupId gives a scope with only
        /// the request keys.
        /// </summary>
        public IUserGroupOperationReporter CreateUserGroupOperationReporter(UserGroupId? userGroupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                if (userGroupId != default)
                {
                    state.Add("UserGroupId", userGroupId);
                }
            });
            return new UserGroupOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// The id here is not nullable, so UserGroupId is always added.
        /// </summary>
        public IDeleteUserGroupReporter CreateDeleteUserGroupReporter(UserGroupId userGroupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => state.Add("UserGroupId", userGroupId));
            return new DeleteUserGroupReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public ICreateOrUpdateUserGroupReporter CreateCreateOrUpdateUserGroupReporter(UserGroupId? userGroupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                if (userGroupId != default)
                {
                    state.Add("UserGroupId", userGroupId);
                }
            });
            return new CreateOrUpdateUserGroupReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// A null userId adds no UserId key; any value is added as the boxed nullable.
        /// </summary>
        public ICreateOrUpdateUserReporter CreateCreateOrUpdateUserReporter(UserId? userId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                if (userId != default)
                {
                    state.Add("UserId", userId);
                }
            });
            return new CreateOrUpdateUserReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IUsersOperationReporter CreateUsersOperationReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new UsersOperationReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// The group is logged under GroupId, the same key name that the config-group methods use
        /// for a ConfigGroupId. A log query on GroupId therefore matches both kinds of group.
        /// </summary>
        public IMoveUserToGroupReporter CreateMoveUserToGroupReporter(UserId userId, UserGroupId groupId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                state.Add("UserId", userId);
                state.Add("GroupId", groupId);
            });
            return new MoveUserToGroupReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public IEventsHandlingHistoryReporter CreateEventsHandlingHistoryReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new EventsHandlingHistoryReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public TelreRex.Enterprise.Domain.Reporters.IQueryBuilderReporter CreateQueryBuilderReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new QueryBuilderReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// Takes no server id, so only the request keys are in scope, even though the reporter is
        /// generic over TServerId. The caller's logLevel is forwarded.
        /// </summary>
        public TelreRex.Enterprise.Domain.Infrastructure.IServerPropertiesReaderReporter<TServerId> CreateServerPropertiesReaderReporter<TServerId>(IErrorsCollector errors, LogLevel logLevel = LogLevel.Error) where TServerId : IServerId
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new ServerPropertiesReaderReporter<TServerId>(logger, errors, logLevel, webRequestScope);
        }

        public IChannelReservingConfigReporter CreateChannelReservingConfigReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new ChannelReservingConfigReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        public ICreateTokenReporter CreateTokenReporter(IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            var webRequestScope = BeginWebRequestScope(logger, HttpContext);
            return new CreateTokenReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// Unlike the generic server methods, serverId has the concrete type VideoServerId. It is
        /// still logged under the shared ServerId key, after UserId.
        /// </summary>
        public ISendApproveReporter CreateSendApproveReporter(UserId userId, VideoServerId serverId, IErrorsCollector errors)
        {
            var logger = loggerFactory.CreateLogger<T>();
            IDisposable webRequestScope = BeginWebRequestScope(logger, HttpContext, state => {
                state.Add("UserId", userId);
                state.Add("ServerId", serverId);
            });
            return new SendApproveReporter(logger, errors, LogLevel.Error, webRequestScope);
        }

        /// <summary>
        /// Builds the scope state from the request and lets the caller add to it before the scope
        /// opens. A Dictionary&lt;string, object&gt; is a sequence of key/value pairs, which
        /// logging providers that read structured scopes can show as separate properties. Every
        /// public method in this class goes through here.
        /// </summary>
        private static IDisposable BeginWebRequestScope(ILogger logger, HttpContext httpContext, Action<Dictionary<string, object>> append = default)
        {
            // For a GET to /api/users from remote address A on port 51234, this gives
            // RequestMethod GET, RequestPath /api/users and UserAddress A:51234. If
            // RemoteIpAddress is null, interpolation renders it as nothing, giving :51234. An
            // anonymous request has no Identity.Name, so User falls back to an empty string, not
            // null.
            var state = new Dictionary<string, object>
            {
                ["RequestMethod"] = httpContext.Request.Method,
                ["RequestPath"] = httpContext.Request.Path,
                ["User"] = httpContext.User.Identity?.Name ?? string.Empty,
                ["UserAddress"] = $"{httpContext.Connection.RemoteIpAddress}:{httpContext.Connection.RemotePort}",
                ["TraceIdentifier"] = httpContext.TraceIdentifier,
            };
            // append runs after the five request keys exist and before BeginScope, so whatever it
            // adds belongs to the same scope. When append is left at its default of null, the
            // null-conditional call skips it. If append adds a key that already exists,
            // Dictionary.Add throws ArgumentException and no scope is opened.
            append?.Invoke(state);
            // Returns the handle from the logger's BeginScope; the scope lasts until that handle
            // is disposed, which the factory never does itself.
            return logger.BeginScope(state);
        }

    }
}
