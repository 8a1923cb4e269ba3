/*
 * Exposes an admin-only HTTP API under api/Roles for listing, reading, creating, editing and
 * deleting roles and their per-server video and analytics permissions. Most actions create a fresh
 * ErrorsList and pass it to a reporter from the reporters factory. They then call the roles or
 * server repository, and a null or false result turns the collected errors into the response
 * through BuildResult; success gives Ok with an SDK model or NoContent. Video permission reads
 * combine stored permissions with the live channel count of connected servers and channel titles
 * from the titles cache, and fall back to default permissions when the role has no stored entry
 * for the server. Permission writes go through the repository's add-or-update call with a function
 * from old permissions to new ones, and the last two actions refresh the repository cache.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Api.UsersConfig.Converters;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.RolesApi;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;
using UsersConfig_Converters_RolesConverter = TelreRex.Enterprise.Api.UsersConfig.Converters.RolesConverter;
using RoleDescription = TelreRex.Enterprise.Domain.UsersConfig.RoleDescription;
using RoleIdentity = TelreRex.Enterprise.Domain.UsersConfig.RoleIdentity;
using Security = TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Api.UsersConfig
{
    /// <summary>
    /// Callers authenticated by either the Bearer or the Negotiate scheme must also satisfy the
    /// admin role policy, which applies to every action here; the route resolves to api/Roles.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer,Negotiate", Policy = nameof(TelreRexRoles.AdminRoleRequirements))]
    [ApiController]
    [Route("api/[controller]")]
    public sealed class RolesController : ControllerBase
    {
        /// <summary>
        /// Every action in the controller reads or writes through this repository: roles, their
        /// relations, properties, local security and per-server permissions.
        /// </summary>
        private readonly IRolesRepository _rolesRepository;
        private readonly IVideoServersConfigurationRepository _videoServersRepository;
        private readonly IAnalyticsServersConfigurationRepository _analyticsServersRepository;
        /// <summary>
        /// Live view of connected video servers; it supplies the snapshot for the server list and
        /// the channel count that sizes permission responses.
        /// </summary>
        private readonly IConnectedVideoServersWatcher _connectedVideoServers;
        private readonly IConnectedAnalyticsServersWatcher _connectedAnalyticsServers;
        private readonly TelreRex.Enterprise.Domain.Infrastructure.ITitlesCache<VideoServerId> _videoServersTitlesCache;
        private readonly TelreRex.Enterprise.Domain.Servers.Connection.IConnectedUsersWatcher _connectedUsers;
        private readonly TelreRex.Enterprise.Domain.Infrastructure.IServerAddressesCache<VideoServerId> _serverAddressesCache;
        /// <summary>
        /// Creates the reporters that record failures into a request's ErrorsList; its Localization
        /// is also used for the server-disconnected error.
        /// </summary>
        private readonly IWebApiReportersFactory _reportersFactory;

        public RolesController(
            IRolesRepository rolesRepository, 
            IVideoServersConfigurationRepository videoServersRepository, 
            IConnectedVideoServersWatcher connectedVideoServers,
            IConnectedAnalyticsServersWatcher connectedAnalyticsServers,
            TelreRex.Enterprise.Domain.Infrastructure.ITitlesCache<VideoServerId> videoServersTitlesCache, 
            IAnalyticsServersConfigurationRepository analyticsServersRepository,
            TelreRex.Enterprise.Domain.Servers.Connection.IConnectedUsersWatcher connectedUsers,
            TelreRex.Enterprise.Domain.Infrastructure.IServerAddressesCache<VideoServerId> serverAddressesCache,
            ITypedWebApiReportersFactory<RolesController> reportersFactory)
        {
            _rolesRepository = rolesRepository;
            _connectedVideoServers = connectedVideoServers;
            _connectedAnalyticsServers = connectedAnalyticsServers;
            _videoServersRepository = videoServersRepository;
            _videoServersTitlesCache = videoServersTitlesCache;
            _analyticsServersRepository = analyticsServersRepository;
            _reportersFactory = reportersFactory;
            _connectedUsers = connectedUsers;
            _serverAddressesCache = serverAddressesCache;
        }

        [HttpGet("Capabilities")]
        public ActionResult<RolesRepositoryCapabilities> GetCapabilities()
        {
            // Returned as it is, with no error path.
            return Ok(_rolesRepository.Capabilities);
        }

        [HttpGet]
        public async Task<ActionResult<RolesPage>> GetRolesPageAsync(
            [FromQuery] string? filter, 
            [FromQuery] int? page, 
            [FromQuery] int? limit)
        {
            ErrorsList errors = new();
            using IRolesOperationReporter reporter = _reportersFactory.CreateRolesOperationReporter(errors, LogLevel.Error);
            // The reporter logs at Error level and writes into errors, and the result is judged by
            // errors rather than by the returned list.
            IReadOnlyList<RoleDescription>? roles = await _rolesRepository.GetRolesAsync(filter, reporter, HttpContext.RequestAborted);
            if (errors.HasErrors)
                return errors.BuildResult();

            IEnumerable<RoleDescription> rolesEnumerable = roles;
            // Paging applies only when both page and limit are given, and page is zero-based:
            // page=2, limit=10 skips 20 roles and returns roles 21 to 30. With either one missing,
            // the whole list is returned.
            if (page.HasValue && limit.HasValue)
            {
                rolesEnumerable = rolesEnumerable
                    .Skip(page.Value * limit.Value)
                    .Take(limit.Value);
            }

            // The total sent alongside is the count before paging, so a client can work out the
            // number of pages.
            RolesPage rolesPage = new(rolesEnumerable.Select(static r => UsersConfig_Converters_RolesConverter.Convert(r)).ToList(), roles.Count);
            return Ok(rolesPage);
        }

        [HttpGet("{roleId}")]
        public async Task<ActionResult<RoleEntry>> GetRoleAsync(RoleId roleId, CancellationToken cancellationToken)
        {
            ErrorsList errors = new();
            using IRoleOperationReporter reporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            // Null means the role was not found or could not be read; the reporter has already
            // recorded why.
            RoleGraphEntry? roleInfo = await _rolesRepository.TryGetRoleFullInfoAsync(roleId, reporter, cancellationToken);
            if (roleInfo == null)
                return errors.BuildResult();

            // A fresh list, so only failures of the per-user role searches below decide the
            // outcome; the role reporter above keeps writing into the earlier list.
            errors = new();
            using ISearchAllRolesForUserReporter searchReporter = _reportersFactory.CreateSearchAllRolesForUserReporter(errors, LogLevel.Error);
            List<UserRelations> usersList = new(roleInfo.Users.Count);
            foreach (UserIdentity? user in roleInfo.Users)
            {
                // A null result leaves this user out of the member list, but any error the search
                // reporter recorded still fails the whole request at the check below.
                IReadOnlyList<RoleIdentity>? roles = await RoleHelper.TryGetAllRolesForUserAsync(_rolesRepository, user.Id, searchReporter, cancellationToken);
                if (roles != null)
                {
                    UserRelations userRelation = new(user.Id, user.UserName.Name, 
                        roles.Select(r => new TelreRex.Enterprise.SDK.API.RolesApi.RoleIdentity(r.Id, r.RoleName)).ToList());
                    usersList.Add(userRelation);
                }
            }

            if (errors.HasErrors)
                return errors.BuildResult();

            // Assembles the response from the role's identity, profile name, auth-server flag,
            // parent roles (MemberOf) and the member list built above.
            RoleEntry response = new(roleInfo.Description.Identity.Id, roleInfo.Description.Identity.RoleName,
                roleInfo.Description.Properties.ProfileName, roleInfo.Description.Properties.UseAuthServer, 
                UsersConfig_Converters_RolesConverter.Convert(roleInfo.Description.MemberOf),
                usersList);

            return Ok(response);
        }

        [HttpGet("{roleId}/VideoServers")]
        public async Task<ActionResult<IReadOnlyList<VideoServersListEntry>>> GetVideoServersAsync(RoleId roleId)
        {
            ErrorsList errors = new();
            using IRepositoryReporter repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);
            // All configured video servers are listed, not only those assigned to the role; the
            // role's own set only marks which ones are assigned.
            IReadOnlyList<VideoServerIdentity>? videoServers = await _videoServersRepository.GetAllAsync(repositoryReporter, HttpContext.RequestAborted);
            if (videoServers == null)
                return errors.BuildResult();

            using IRoleOperationReporter reporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            // Ids of the servers assigned to this role; null means the role lookup failed.
            IReadOnlyList<VideoServerId>? configuredForRoleServers = await _rolesRepository.TryGetVideoServersAsync(roleId, reporter, HttpContext.RequestAborted);
            if (configuredForRoleServers == null)
                return errors.BuildResult();

            // One connection snapshot is taken, so every entry is judged against the same state.
            VideoServerConverter converter = new(_connectedVideoServers.GetSnapshot(), _videoServersTitlesCache, _serverAddressesCache);
            // A server is flagged as assigned when its id is in the role's list; Contains scans
            // that list once per server.
            List<VideoServersListEntry> list = videoServers.Select(identity => converter.ToVideoServersListEntry(identity, configuredForRoleServers.Contains(identity.ServerId))).ToList();
            return Ok(list);
        }


        [HttpGet("{roleId}/permissions/video")]
        public async Task<ActionResult<VideoServerPermissions>> GetVideoServerPermissions(RoleId roleId, [FromQuery][BindRequired] VideoServerId serverId)
        {
            // The server must be connected because its live channel count is needed for the
            // fallback below. A disconnected server therefore yields the disconnected error before
            // the repository is queried.
            if (!_connectedVideoServers.TryGetServerInfo(serverId, out VideoServerInfo serverInfo))
                return ErrorsFactory.ServerDisconnected(_reportersFactory.Localization);

            // The wrapper receives a lambda that can set serverNotFound, which separates a missing
            // stored record from any other failure; on other failures the flag stays false.
            bool serverNotFound = false;
            ErrorsList errors = new();
            using UsersController.ServerPermissionsOperationReporterWrapper<VideoServerId> reporter = new(
                _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors, LogLevel.Error),
                () => serverNotFound = true);

            // Null with serverNotFound still false is a real error and is returned at the end.
            Security.ServerPermissions? permissions = await _rolesRepository.TryGetServerPermissionsAsync(roleId, serverId, reporter, HttpContext.RequestAborted);
            if (permissions != null)
            {
                VideoServerPermissions response = BuildServerPermissionsResponse(serverId, permissions, _connectedVideoServers, _videoServersTitlesCache);
                return Ok(response);
            }

            // Only the flag decides the fallback; whatever the reporter wrote into errors is
            // ignored on this path.
            if (serverNotFound)
            {
                // Данный role_id в БД не найден, в таком случае мы выдаём фейковые разрешения для всех каналов видеосервера
                int channelsCount = serverInfo.ChannelsCount;
                VideoServerPermissions response = BuildEmptyServerPermissionsResponse(serverId, channelsCount, _videoServersTitlesCache);
                return Ok(response);
            }

            return errors.BuildResult();
        }

        /// <summary>
        /// Builds a response that grants nothing: channels 0 to channelsCount-1, each with its
        /// cached title or null and default permissions. Server and log permissions are default,
        /// events access is ZeroLevel and TxLimit is 0. For channelsCount 3 the entries have
        /// indices 0, 1 and 2.
        /// </summary>
        internal static VideoServerPermissions BuildEmptyServerPermissionsResponse(VideoServerId serverId, int channelsCount,
            TelreRex.Enterprise.Domain.Infrastructure.ITitlesCache<VideoServerId> titlesCache)
        {
            IReadOnlyDictionary<uint, string> channelsTitles = titlesCache.GetChannelsTitlesCache(serverId);
            List<VideoChannelPermissions> channels = Enumerable.Range(0, channelsCount)
                .Select(static i => (uint)i)
                .Select(index => new VideoChannelPermissions(
                    index, 
                    channelsTitles.TryGetValue(index, out string? title) ? title : null, default))
                .ToList();
            return new VideoServerPermissions(new VideoServerDescription(serverId, titlesCache.GetServerTitle(serverId)),
                default, default, channels, AccessLevel.ZeroLevel.ToUserFriendlyValue(), 0);
        }

        /// <summary>
        /// Sizes the channel list to the larger of the stored channel count and the connected
        /// server's live count. Example: 4 stored entries and a live server with 6 channels give 6
        /// entries, and indices 4 and 5 get default permissions. A disconnected server, or one
        /// reporting fewer channels, keeps the stored count, so no stored entry is dropped.
        /// </summary>
        internal static VideoServerPermissions BuildServerPermissionsResponse(VideoServerId serverId, Security.ServerPermissions permissions,
            IConnectedVideoServersWatcher connectedServers,
            TelreRex.Enterprise.Domain.Infrastructure.ITitlesCache<VideoServerId> titlesCache)
        {
            IReadOnlyDictionary<uint, string> channelsTitles = titlesCache.GetChannelsTitlesCache(serverId);
            int channelsCount = permissions.Channels.Count;
            if (connectedServers.TryGetServerInfo(serverId, out VideoServerInfo connectedServerInfo) && connectedServerInfo.ChannelsCount > channelsCount)
                channelsCount = connectedServerInfo.ChannelsCount;

            List<VideoChannelPermissions> channels = new(channelsCount);
            for (uint i = 0; i < channelsCount; i++)
            {
                // The stored entry at position i is treated as channel i; past the end of the
                // stored list ElementAtOrDefault yields the default value.
                Security.ChannelPermissions channelPermissions = permissions.Channels.ElementAtOrDefault((int)i);
                channels.Add(new VideoChannelPermissions(
                    i, 
                    channelsTitles.TryGetValue(i, out string? title) ? title : null,
                    channelPermissions));
            }

            // Server, log, events access level and TxLimit come straight from the stored
            // permissions.
            return new VideoServerPermissions(new VideoServerDescription(serverId, titlesCache.GetServerTitle(serverId)),
                permissions.Server, permissions.Log, channels, permissions.AccessLevelForEvents.ToUserFriendlyValue(), permissions.TxLimit);
        }

        [HttpPost("{roleId}/permissions/video")]
        public async Task<ActionResult> SetVideoServerPermissions(RoleId roleId, [FromQuery][BindRequired] VideoServerId serverId,
            [FromBody][BindRequired] SetVideoServerPermissionsRequest newPermissions)
        {
            ErrorsList errors = new();
            using IServerPermissionsOperationReporter<VideoServerId> reporter = _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors, LogLevel.Error);
            // The repository passes the current stored permissions to this function. OverrideWith
            // lays the request over them, and the merge is normalized before it is stored.
            bool updated = await _rolesRepository.TryAddOrUpdateServerPermissionsAsync(roleId, serverId,
                oldPermissions => TelreRex.Enterprise.Domain.Servers.Permissions.ServerPermissionsNormalizer.Normalize(
                    ServerPermissionsConverter.OverrideWith(oldPermissions, newPermissions)),
                reporter, HttpContext.RequestAborted);
            // False means the update did not happen, and the reporter has recorded why.
            return updated ? NoContent() : errors.BuildResult();
        }

        [HttpGet("{roleId}/AnalyticsServers")]
        public async Task<ActionResult<IReadOnlyList<AnalyticsServersListEntry>>> GetAnalyticsServersAsync(RoleId roleId)
        {
            ErrorsList errors = new();
            using IRepositoryReporter repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);
            // As with video servers, every configured analytics server appears in the result.
            IReadOnlyList<AnalyticsServerIdentity>? analyticsServers = await _analyticsServersRepository.GetAllAsync(repositoryReporter, HttpContext.RequestAborted);
            if (analyticsServers == null)
                return errors.BuildResult();

            // The snapshot is taken once, so every entry's connected flag uses the same state.
            IReadOnlyList<ServerDescription<AnalyticsServerId>> connectedServers = _connectedAnalyticsServers.GetSnapshot();
            List<AnalyticsServersListEntry> analyticsServersList = new(analyticsServers.Count);
            foreach ((AnalyticsServerId serverId, ServerAddress address, string title) in analyticsServers)
            {
                bool serverNotFound = false;
                // A new list and a new flag for each server, so a tolerated not-found from an
                // earlier server cannot trip the check for a later one.
                errors = new();
                using UsersController.ServerPermissionsOperationReporterWrapper<AnalyticsServerId> reporter = new(
                    _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors, LogLevel.Error),
                    () => serverNotFound = true);

                AnalyticsServerPermissions? permissions = await _rolesRepository.TryGetServerPermissionsAsync(roleId, serverId, reporter, HttpContext.RequestAborted);
                // Only a missing stored record for this role and server is tolerated; any other
                // error aborts and returns the errors instead of the list.
                if (errors.HasErrors && !serverNotFound)
                    return errors.BuildResult();

                bool connected = connectedServers.Any(desc => desc.Id == serverId);
                // A server without stored permissions is still listed, with default permissions.
                analyticsServersList.Add(new AnalyticsServersListEntry(serverId, address, title, permissions ?? default, connected));
            }
            
            return Ok(analyticsServersList);
        }

        [HttpGet("{roleId}/permissions/analytics")]
        public async Task<ActionResult<AnalyticsServerPermissions>> GetAnalyticsServerPermissions(RoleId roleId, [FromQuery][BindRequired] AnalyticsServerId serverId)
        {
            bool serverNotFound = false;
            ErrorsList errors = new();
            using UsersController.ServerPermissionsOperationReporterWrapper<AnalyticsServerId> reporter = new(
                _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors, LogLevel.Error),
                () => serverNotFound = true);

            AnalyticsServerPermissions? permissions = await _rolesRepository.TryGetServerPermissionsAsync(roleId, serverId, reporter, HttpContext.RequestAborted);
            if (permissions != null)
                return Ok(permissions);
            
            // Same fallback as the video variant, but no connected server is required: a missing
            // record yields empty permissions, and any other failure yields the collected errors.
            return serverNotFound ? Ok(new AnalyticsServerPermissions()) : errors.BuildResult();
        }

        [HttpPost("{roleId}/permissions/analytics")]
        public async Task<ActionResult> SetAnalyticsServerPermissions(RoleId roleId, [FromQuery][BindRequired] AnalyticsServerId serverId,
            [FromBody][BindRequired] UpdateAnalyticsServerPermissionsRequest request)
        {
            ErrorsList errors = new();
            using IServerPermissionsOperationReporter<AnalyticsServerId> reporter = _reportersFactory.CreateServerPermissionsOperationReporter(serverId, errors, LogLevel.Error);
            // Unlike the video variant, the old permissions are ignored: the request's permissions
            // replace them whole, with no normalization step.
            bool updated = await _rolesRepository.TryAddOrUpdateServerPermissionsAsync(roleId, serverId, _ => request.Permissions, reporter, HttpContext.RequestAborted);            
            return updated ? NoContent() : errors.BuildResult();
        }

        [HttpPost]
        public async Task<ActionResult<TelreRex.Enterprise.SDK.API.RolesApi.RoleIdentity>> AddRoleAsync([FromBody][BindRequired] AddRoleRequest request)
        {
            // The reporter gets no role id because the role does not exist yet.
            ErrorsList errors = new();
            using ICreateOrUpdateRoleReporter reporter = _reportersFactory.CreateCreateOrUpdateRoleReporter(null, errors);
            // Only the name is used to create the role; properties, relations and permissions are
            // set through the other endpoints.
            TelreRex.Enterprise.Domain.UsersConfig.RoleIdentity? result = await _rolesRepository.TryAddRoleAsync(request.Name, reporter, HttpContext.RequestAborted);
            if (result != null)
                return Ok(new TelreRex.Enterprise.SDK.API.RolesApi.RoleIdentity(result.Id, result.RoleName));

            return errors.BuildResult();
        }

        [HttpPatch("{roleId}/relations")]
        public async Task<IActionResult> UpdateRoleRelationsAsync(RoleId roleId, [FromBody][BindRequired] UpdateRoleRelationsRequest request)
        {
            ErrorsList errors = new();
            using IRoleOperationReporter reporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            // Parent roles (MemberOf) and members from the request go to the repository together
            // in one call.
            RoleRelations relations = new(request.MemberOf, request.Members);
            bool updated = await _rolesRepository.TryUpdateRoleRelationsAsync(roleId, relations, reporter, HttpContext.RequestAborted);
            return updated ? NoContent() : errors.BuildResult();
        }

        [HttpPatch("{roleId}/properties")]
        public async Task<IActionResult> UpdateRolePropertiesAsync(RoleId roleId, [FromBody][BindRequired] UpdateRolePropertiesRequest request)
        {
            ErrorsList errors = new();
            using ICreateOrUpdateRoleReporter reporter = _reportersFactory.CreateCreateOrUpdateRoleReporter(roleId, errors);
            // Sets name, profile name and auth-server flag and passes null for local security.
            // SetLocalSecurityAsync does the reverse and fills only that field.
            RolePropertiesUpdateRequest newProperties = new(
                request.RoleName,
                new SubjectPropertiesUpdateRequest(request.ProfileName, request.UseAuthServer, null));
            bool updated = await _rolesRepository.TryUpdateRolePropertiesAsync(roleId, newProperties, reporter, HttpContext.RequestAborted);
            return updated ? NoContent() : errors.BuildResult();
        }

        [HttpDelete("{roleId}")]
        public async Task<IActionResult> DeleteAsync(RoleId roleId)
        {
            ErrorsList errors = new();
            using IRoleOperationReporter reporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            bool deleted = await _rolesRepository.TryDeleteRoleAsync(roleId, reporter, HttpContext.RequestAborted);
            return deleted ? NoContent() : errors.BuildResult();
        }

        [HttpGet("{roleId}/localSecurity")]
        public async Task<ActionResult<LocalSecurity>> GetLocalSecurityAsync(RoleId roleId)
        {
            ErrorsList errors = new();
            using IRoleOperationReporter reporter = _reportersFactory.CreateRoleOperationReporter(roleId, errors);
            // Only the role description is read; its local security is converted to the SDK model.
            RoleDescription? description = await _rolesRepository.TryGetRoleAsync(roleId, reporter, HttpContext.RequestAborted);
            if (description == null)
                return errors.BuildResult();

            return Ok(TelreRex.Enterprise.Api.UsersConfig.Converters.SubjectLocalSecurityConverter.Convert(description.Properties.LocalSecurity));
        }

        [HttpPatch("{roleId}/localSecurity")]
        public async Task<ActionResult<LocalSecurity>> SetLocalSecurityAsync(RoleId roleId, [FromBody][BindRequired] LocalSecurityUpdateRequest newLocalSecurity)
        {
            ErrorsList errors = new();
            using ICreateOrUpdateRoleReporter reporter = _reportersFactory.CreateCreateOrUpdateRoleReporter(roleId, errors);
            // Name, profile name and auth-server flag are null here; UpdateRolePropertiesAsync is
            // the endpoint that sets them.
            RolePropertiesUpdateRequest request = new(null, new SubjectPropertiesUpdateRequest(null, null, Converters.LocalSecurityConverter.Convert(newLocalSecurity)));
            bool updated = await _rolesRepository.TryUpdateRolePropertiesAsync(roleId, request, reporter, HttpContext.RequestAborted);
            return updated ? NoContent() : errors.BuildResult();
        }

        [HttpPost("UpdateCache")]
        public async Task<IActionResult> UpdateCacheAsync()
        {
            // No reporter is used: an exception from the repository propagates, and otherwise the
            // result is always NoContent.
            await _rolesRepository.UpdateCacheAsync(HttpContext.RequestAborted);
            return NoContent();
        }

        [HttpPost("CheckForExistence")]
        public async Task<ActionResult> CheckForExistenceAsync()
        {
            // The cache is refreshed first, so the role lookups and the existence check below work
            // on current data.
            await _rolesRepository.UpdateCacheAsync(HttpContext.RequestAborted);
            
            // Capacity 32 only presizes the list. Both reporters write into it, so an error from
            // any user search or from the existence check fails the request.
            ErrorsList errors = new(32);
            using ISearchAllRolesForUserReporter searchReporter = _reportersFactory.CreateSearchAllRolesForUserReporter(errors, LogLevel.Error);
            using IRolesOperationReporter reporter = _reportersFactory.CreateRolesOperationReporter(errors, LogLevel.Error);

            // Only the enterprise users in the connected-users map are considered.
            IEnumerable<UserId> connectedUserIds = _connectedUsers.GetUsersMap().EnterpriseUsers.Select(static x => x.UserId);
            // A set, so a role held by several connected users is passed to the check once, as
            // RoleIdentity's equality decides.
            HashSet<RoleIdentity> rolesForConnectedUsers = new();
            foreach (UserId userId in connectedUserIds)
            {
                IReadOnlyList<RoleIdentity>? roles = await RoleHelper.TryGetAllRolesForUserAsync(_rolesRepository, userId, searchReporter, HttpContext.RequestAborted);
                // Users whose search returns null add no roles; errors recorded by their search
                // still count at the end.
                if (roles != null)
                    rolesForConnectedUsers.UnionWith(roles);
            }

            // All collected roles are checked in one call; with no connected users the list passed
            // is empty.
            await _rolesRepository.CheckRolesStillExist(rolesForConnectedUsers.ToList(), reporter, HttpContext.RequestAborted);
            return errors.HasErrors ? errors.BuildResult() : NoContent();
        }
    }
}
