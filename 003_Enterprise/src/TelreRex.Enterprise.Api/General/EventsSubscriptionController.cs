/*
 * Streams server-sent event notifications to authenticated callers through two GET endpoints, one
 * for ordinary clients and one for administrators. Each endpoint first resolves the caller and
 * writes a 401 or 403 result itself when that fails, then gives StreamAsync a factory that builds
 * the matching notifications subscription from the injected repositories, watchers and permission
 * services. StreamAsync clamps the keep-alive interval, creates the sender, builds the
 * subscription around it and runs the sender until the request ends, disposing the subscription
 * afterwards. Cancellation ends the stream quietly, and other exceptions are reported as unknown
 * errors for that user.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Api.General
{
    /// <summary>
    /// Both Bearer and Negotiate authentication are accepted here; each action adds its own
    /// authorization policy on top.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
    [ApiController]
    [Route("api/[controller]")]
    public sealed class EventsSubscriptionController : ControllerBase
    {
        /// <summary>
        /// Only stores the dependencies; each request passes them on to the subscription it
        /// creates.
        /// </summary>
        public EventsSubscriptionController(
            IAuthenticationService authenticationService,
            IVideoServersConfigurationRepository videoServersRepository,
            IAnalyticsServersConfigurationRepository analyticsServersRepository,
            IVideoServersPermissionsService videoServersPermissionsService,
            IAnalyticsServersPermissionsService analyticsServersPermissionsService,
            IConnectedVideoServersWatcher connectedVideoServers,
            IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
            IConnectedUsersWatcher connectedUsers,
            IServerAddressesCache<VideoServerId> videoServerAddressesCache,
            ILicenseInformer licenseInformer,
            IUsersRepository usersRepository,
            IRolesRepository rolesRepository,
            ITypedWebApiReportersFactory<EventsSubscriptionController> reportersFactory)
        {
            _authenticationService = authenticationService;
            _connectedVideoServers = connectedVideoServers;
            _connectedAnalyticsServers = connectedAnalyticsServers;
            _videoServersPermissionsService = videoServersPermissionsService;
            _analyticsServersPermissionsService = analyticsServersPermissionsService;
            _usersRepository = usersRepository;
            _rolesRepository = rolesRepository;
            _videoServersRepository = videoServersRepository;
            _analyticsServersRepository = analyticsServersRepository;
            _connectedUsers = connectedUsers;
            _videoServerAddressesCache = videoServerAddressesCache;
            _licenseInformer = licenseInformer;
            _reportersFactory = reportersFactory;
        }

        [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
        [HttpGet("client")]
        public async Task StreamForClientAsync([FromQuery] int keepAliveInterval = 0)
        {
            // Collects errors raised while resolving the user, so that the 401 result below can be
            // built from them.
            var errors = new ErrorsList(16);
            using var userOpReporter = _reportersFactory.CreateUserOperationReporter(User.Identity?.Name, errors);
            var user = await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository(
                User, _authenticationService, userOpReporter, HttpContext.RequestAborted);
            if (user == null)
            {
                // The action returns a bare Task rather than an IActionResult, so the result is
                // executed directly against the response. It uses an ActionContext with empty
                // route data and an empty action descriptor.
                await errors.BuildResult(401).ExecuteResultAsync(new ActionContext(HttpContext, new(), new()));
                return;
            }
            // The factory captures user.Id, so the client subscription is scoped to the resolved
            // user rather than to the name in the claims.
            await StreamAsync(user.UserName, keepAliveInterval, sseSender =>
            {
                return NotificationsSubscriptionForClient.CreateAsync(user.Id,
                    _videoServersRepository, _analyticsServersRepository,
                    _videoServersPermissionsService, _analyticsServersPermissionsService,
                    _connectedVideoServers, _connectedAnalyticsServers, _connectedUsers,
                    _usersRepository, _rolesRepository, sseSender, _reportersFactory,
                    HttpContext.RequestAborted);
            });
        }

        [Authorize(Policy = "AdminRoleRequirements")]
        [HttpGet("admin")]
        public Task StreamForAdminAsync([FromQuery] int keepAliveInterval = 0)
        {
            // A missing identity name yields 401 before the name is parsed.
            if (User.Identity?.Name is not string userName)
                return ErrorsFactory.Unauthorized(_reportersFactory.Localization).ExecuteResultAsync(new ActionContext(HttpContext, new(), new()));
            var un = UserName.Parse(userName);
            // Checks admin status by the user id claim when one is present, and otherwise falls
            // back to the parsed user name.
            var isAdmin = !ClaimsIdentityHelper.TryGetUserId(User, out var userId) ? _authenticationService.IsAdmin(un) :
                _authenticationService.IsAdmin(userId.Value);
            // A caller that passed the admin policy but is not confirmed as admin by the
            // authentication service still gets 403.
            if (!isAdmin)
                return ErrorsFactory.Forbidden(_reportersFactory.Localization).ExecuteResultAsync(new ActionContext(HttpContext, new(), new()));
            return StreamAsync(un, keepAliveInterval, sseSender =>
            {
                // The admin subscription is built synchronously, so it is wrapped in
                // Task.FromResult to fit the shared factory signature.
                return Task.FromResult(NotificationsSubscriptionForAdmin.Create(
                    _videoServersRepository, _analyticsServersRepository,
                    _videoServersPermissionsService, _analyticsServersPermissionsService,
                    _connectedVideoServers, _connectedAnalyticsServers, _connectedUsers,
                    _videoServerAddressesCache, _licenseInformer, _usersRepository, _rolesRepository,
                    sseSender, _reportersFactory, HttpContext.RequestAborted));
            });
        }

        private async Task StreamAsync(UserName userName, int keepAliveInterval, 
            Func<ServerSentEventSender, Task<NotificationsSubscription>> createSubscription)
        {
            // Clamps the interval to the range 10 to 300. For example, the default 0 becomes 10,
            // 45 stays 45, and 1000 becomes 300.
            keepAliveInterval = Math.Min(Math.Max(keepAliveInterval, KeepAliveIntervalMin), KeepAliveIntervalMax);
            var sseSender = new ServerSentEventSender(KeepAliveIntervalMin, TimeSpan.FromSeconds(keepAliveInterval));
            try
            {
                // The subscription is created with the sender so it can push events through it.
                // The await using disposes the subscription once RunAsync returns or throws.
                await using var subscription = await createSubscription(sseSender);
                // Writes events to the response until the sender stops or the request-aborted
                // token is cancelled.
                await sseSender.RunAsync(HttpContext.Response, HttpContext.RequestAborted);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A fresh reporter with no error list is used here, because this path sends no
                // result back and only records the exception.
                using var opReporter = _reportersFactory.CreateUserOperationReporter(userName.ToString(), null);
                opReporter.UnknownError(ex);
            }
        }

        /// <summary>
        /// These bounds are seconds, because StreamAsync passes the clamped value to
        /// TimeSpan.FromSeconds.
        /// </summary>
        private const int KeepAliveIntervalMin = 10;
        private const int KeepAliveIntervalMax = 300;
        private readonly IAuthenticationService _authenticationService;
        private readonly IConnectedVideoServersWatcher _connectedVideoServers;
        private readonly IConnectedAnalyticsServersWatcher _connectedAnalyticsServers;
        private readonly IConnectedUsersWatcher _connectedUsers;
        private readonly IVideoServersPermissionsService _videoServersPermissionsService;
        private readonly IAnalyticsServersPermissionsService _analyticsServersPermissionsService;
        private readonly IUsersRepository _usersRepository;
        private readonly IRolesRepository _rolesRepository;
        private readonly IVideoServersConfigurationRepository _videoServersRepository;
        private readonly IAnalyticsServersConfigurationRepository _analyticsServersRepository;
        private readonly IServerAddressesCache<VideoServerId> _videoServerAddressesCache;
        private readonly ILicenseInformer _licenseInformer;
        /// <summary>
        /// Holds the typed factory given to the constructor. It supplies the localization for the
        /// 401 and 403 results and creates the operation reporters.
        /// </summary>
        private readonly IWebApiReportersFactory _reportersFactory;
    }
}
