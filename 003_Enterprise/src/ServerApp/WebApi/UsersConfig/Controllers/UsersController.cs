/*
 * Admin HTTP endpoints over the users tree. They list online users, browse and search the tree,
 * and add, update, move and delete users and change their local security. Most actions follow one
 * pattern: create an ErrorsList, create a reporter from the factory bound to that list, call the
 * user repository with the request's abort token, then return the result or errors.BuildResult().
 * SDK request records are turned into domain update requests on the way in, and domain
 * descriptions and tree nodes are turned back into SDK records on the way out. The nested generic
 * wrapper forwards reporter calls to another reporter but turns ServerNotFound into a callback.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.UsersConfig.Converters;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.UsersApi;
using TelreRex.Enterprise.SDK.Core;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using User = TelreRex.Enterprise.SDK.API.UsersApi.User;
using UserDescription = TelreRex.Enterprise.Domain.UsersConfig.UserDescription;

namespace TelreRex.Enterprise.Api.UsersConfig
{
    /// <summary>
    /// Bearer tokens and Negotiate (Kerberos/NTLM) authentication are both accepted, and whichever
    /// is used must meet the admin role policy, so every action in this controller needs that
    /// policy.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer,Negotiate", Policy = nameof(TelreRexRoles.AdminRoleRequirements))]
    [ApiController]
    [Route("api/[controller]")]
    public sealed class UsersController : ControllerBase
    {
        private readonly IUsersRepository _usersRepository;
        private readonly IVideoServersConfigurationRepository _videoServersRepository;
        private readonly IAnalyticsServersConfigurationRepository _analyticsServersRepository;
        private readonly IConnectedUsersWatcher _connectedUsers;
        private readonly IWebApiReportersFactory _reportersFactory;

        public UsersController(
            IUsersRepository usersRepository,
            IVideoServersConfigurationRepository videoServersRepository,
            IAnalyticsServersConfigurationRepository analyticsServersRepository,
            IConnectedUsersWatcher connectedUsers,
            ITypedWebApiReportersFactory<UsersController> reportersFactory)
        {
            _usersRepository = usersRepository;
            _videoServersRepository = videoServersRepository;
            _analyticsServersRepository = analyticsServersRepository;
            _connectedUsers = connectedUsers;
            // The constructor takes ITypedWebApiReportersFactory<UsersController> but stores it as
            // IWebApiReportersFactory, which compiles only because the typed interface converts to
            // the plain one.
            _reportersFactory = reportersFactory;
        }

        /// <summary>
        /// The route is GET api/users/online; the [controller] token takes the class name without
        /// its "Controller" suffix.
        /// </summary>
        [HttpGet("online")]
        public async Task<ActionResult<IReadOnlyList<ConnectedUser>>> GetOnlineUsersAsync()
        {
            ErrorsList errors = new();
            // No reporter is created here. The errors list and the factory go straight to the
            // enrichment, which reads the connected-users map and looks up servers and users in
            // all three repositories.
            IReadOnlyList<ConnectedUser>? users = await _connectedUsers.GetUsersMap().TryEnrichOnlineUsersAsync(
                _videoServersRepository, _analyticsServersRepository, _usersRepository, errors, _reportersFactory, HttpContext.RequestAborted);
            // Only a null list fails: a non-null list returns 200 even if errors were recorded
            // along the way.
            return users != null ? Ok(users) : errors.BuildResult();
        }

        /// <summary>
        /// A null groupId is accepted and passed unchanged to both the reporter and the repository.
        /// </summary>
        [HttpGet("tree")]
        public async Task<ActionResult<IReadOnlyList<UsersTreeItem>>> GetTreeAsync([FromQuery] UserGroupId? groupId)
        {
            ErrorsList errors = new();
            using IUserGroupOperationReporter reporter = _reportersFactory.CreateUserGroupOperationReporter(groupId, errors);
            UserTreeNode node = await _usersRepository.GetTreeItemAsync(groupId, reporter, HttpContext.RequestAborted);
            // Here the errors list decides the outcome, not the return value: any recorded error
            // fails the request even though a node came back.
            return errors.HasErrors ? errors.BuildResult() : Ok(node.ToTreeItems());
        }

        /// <summary>
        /// With [ApiController], [BindRequired] makes a request without the filter query parameter
        /// fail model validation with 400 before this body runs.
        /// </summary>
        [HttpGet("search")]
        public async Task<ActionResult<IReadOnlyList<FilteredUsersTreeItem>>> SearchAsync([FromQuery][BindRequired] string filter)
        {
            ErrorsList errors = new();
            using IUserGroupOperationReporter reporter = _reportersFactory.CreateUserGroupOperationReporter(null, errors);
            // The search takes no group, and its reporter is created with a null group id, unlike
            // the tree lookup.
            IEnumerable<TreeItem<Entity>> found = await _usersRepository.GetUsersByNameAsync(filter, reporter, HttpContext.RequestAborted);
            return errors.HasErrors ? errors.BuildResult() : Ok(found.ToFilteredTreeItems());
        }

        [HttpPost]
        public async Task<ActionResult<User>> AddUserAsync([FromBody][BindRequired] AddUserRequest request)
        {
            ErrorsList errors = new();
            using ICreateOrUpdateUserReporter reporter = _reportersFactory.CreateCreateOrUpdateUserReporter(null, errors);
            // The login is parsed into a UserName before the repository call. The reporter has no
            // user id yet, so null is passed.
            UserDescription? user = await _usersRepository.TryAddUserAsync(UserName.Parse(request.Login), request.Password, request.GroupId,
                request.ProfileName, reporter, HttpContext.RequestAborted);
            if (user == null)
                return errors.BuildResult();

            // The SDK User is built from the raw Guid in the UserId's InternalId, not from the
            // UserId itself.
            return Ok(new User(user.UserIdentity.Id.InternalId, user.UserIdentity.UserName.Name, user.Properties.ProfileName, user.Properties.UseAuthServer));
        }

        [HttpPatch("{userId}")]
        public async Task<IActionResult> UpdateUserAsync(UserId userId, [FromBody][BindRequired] UpdateUserRequest request)
        {
            ErrorsList errors = new();
            using ICreateOrUpdateUserReporter reporter = _reportersFactory.CreateCreateOrUpdateUserReporter(userId, errors);
            // A null Login stays null instead of being parsed. The third argument of
            // SubjectPropertiesUpdateRequest is the local security slot, which
            // SetLocalSecurityAsync fills and which is null here.
            UserPropertiesUpdateRequest properties = new(
                request.Login == null ? null : UserName.Parse(request.Login),
                request.Password,
                new SubjectPropertiesUpdateRequest(request.ProfileName, request.UseAuthServer, null));
            bool updated = await _usersRepository.TryUpdateUserAsync(userId, properties, reporter, HttpContext.RequestAborted);
            // Success is 204 with no body. Failure returns whatever the reporter recorded in the
            // errors list.
            return updated ? NoContent() : errors.BuildResult();
        }

        [HttpPatch("{userId}/group/{groupId}")]
        public async Task<IActionResult> MoveUserToGroupAsync(UserId userId, UserGroupId groupId)
        {
            ErrorsList errors = new();
            using IMoveUserToGroupReporter reporter = _reportersFactory.CreateMoveUserToGroupReporter(userId, groupId, errors);
            // Both ids come from the route, and the reporter is created with both of them.
            bool moved = await _usersRepository.TryMoveUserToGroupAsync(userId, groupId, reporter, HttpContext.RequestAborted);
            return moved ? NoContent() : errors.BuildResult();
        }

        [HttpDelete("{userId}")]
        public async Task<IActionResult> DeleteAsync(UserId userId)
        {
            ErrorsList errors = new();
            using IUserOperationReporter reporter = _reportersFactory.CreateUserOperationReporter(userId, errors);
            bool deleted = await _usersRepository.TryDeleteUserAsync(userId, reporter, HttpContext.RequestAborted);
            return deleted ? NoContent() : errors.BuildResult();
        }

        [HttpGet("{userId}/localSecurity")]
        public async Task<ActionResult<LocalSecurity>> GetLocalSecurityAsync(UserId userId)
        {
            ErrorsList errors = new();
            using IUserOperationReporter reporter = _reportersFactory.CreateUserOperationReporter(userId, errors);
            // The full user description is loaded, and only its LocalSecurity is converted by
            // SubjectLocalSecurityConverter into the SDK shape.
            UserDescription? description = await _usersRepository.TryGetUserByIdAsync(userId, reporter, HttpContext.RequestAborted);
            if (description == null)
                return errors.BuildResult();

            return Ok(SubjectLocalSecurityConverter.Convert(description.Properties.LocalSecurity));
        }

        [HttpPatch("{userId}/localSecurity")]
        public async Task<ActionResult<LocalSecurity>> SetLocalSecurityAsync(UserId userId, [FromBody][BindRequired] LocalSecurityUpdateRequest newLocalSecurity)
        {
            ErrorsList errors = new();
            using ICreateOrUpdateUserReporter reporter = _reportersFactory.CreateCreateOrUpdateUserReporter(userId, errors);
            // Login, password, profile name and the auth-server flag are all null, so only the
            // converted local security fills the request. It then goes through the same
            // TryUpdateUserAsync call and reporter kind as UpdateUserAsync.
            UserPropertiesUpdateRequest request = new(null, null, new SubjectPropertiesUpdateRequest(null, null, LocalSecurityConverter.Convert(newLocalSecurity)));
            bool updated = await _usersRepository.TryUpdateUserAsync(userId, request, reporter, HttpContext.RequestAborted);
            return updated ? NoContent() : errors.BuildResult();
        }

        /// <summary>
        /// Отчеты операции над правами роли на сервер: ServerNotFound() (у роли нет прав на сервер) - вызов onServerNotFound вместо ошибки
        /// </summary>
        internal sealed class ServerPermissionsOperationReporterWrapper<TServerId> : IServerPermissionsOperationReporter<TServerId>
            where TServerId : IServerId
        {
            /// <summary>
            /// Receives every reporter call except ServerNotFound.
            /// </summary>
            private readonly IServerPermissionsOperationReporter<TServerId> _reporter;
            private readonly Action _onServerNotFound;

            public ServerPermissionsOperationReporterWrapper(IServerPermissionsOperationReporter<TServerId> reporter, Action onServerNotFound)
            {
                _reporter = reporter;
                _onServerNotFound = onServerNotFound;
            }

            /// <summary>
            /// Disposing the wrapper disposes the wrapped reporter, so whoever disposes the wrapper
            /// must not dispose the inner reporter again.
            /// </summary>
            public void Dispose() => _reporter.Dispose();
            /// <summary>
            /// ServerNotFound never reaches the wrapped reporter, so it records no error there.
            /// Running the callback is its only effect.
            /// </summary>
            public void ServerNotFound() => _onServerNotFound();
            public void RoleNotFound(RoleId roleId) => _reporter.RoleNotFound(roleId);
            public void OperationCanceled() => _reporter.OperationCanceled();
            public void NotImplemented(string operationDescription = "") => _reporter.NotImplemented(operationDescription);
            public void UnknownError(Exception ex) => _reporter.UnknownError(ex);
            public void UnsupportedType(Type type) => _reporter.UnsupportedType(type);
            public void UnsupportedEnumValue(object value) => _reporter.UnsupportedEnumValue(value);
            public void ConnectionClosed(Exception ex) => _reporter.ConnectionClosed(ex);
            public void InsufficientAccessRights(Exception ex) => _reporter.InsufficientAccessRights(ex);
            public void DatabaseIntegrityViolated(string message) => _reporter.DatabaseIntegrityViolated(message);
        }
    }
}
