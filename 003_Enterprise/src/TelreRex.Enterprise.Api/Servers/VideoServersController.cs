/*
 * Exposes an HTTP API for managing video servers and for reading what a signed-in user may see on
 * them. Administrators list the requests held by the connected-servers watcher, turn one into a
 * stored configuration with a password, change that password or remove the configuration, and list
 * configured servers merged with live connection state. Other authenticated users can read a
 * server's channels, a channel's output pins and the server's user events. Each of these first
 * resolves the user, then runs a connect-permission check through a shared helper, and only then
 * reads the titles or component-description caches. Failures are gathered in an ErrorsList that a
 * reporter writes to, and that list is turned into the HTTP result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.VideoServersApi;
using TelreRex.Enterprise.SDK.Core;
using static TelreRex.Enterprise.Api.ChannelsReserving.ChannelsReservingController;
using static TelreRex.Enterprise.Api.ChannelsReserving.ChannelsReservingController.PermissionsChecksHelper;
using UserEventDescription = TelreRex.Enterprise.SDK.API.VideoServersApi.UserEventDescription;

namespace TelreRex.Enterprise.Api.Servers;

/// <summary>
/// Both bearer and Negotiate authentication are accepted here, and each action adds its own policy:
/// admin requirements for configuration actions and deny-anonymous for the per-user read actions.
/// </summary>
[Authorize(AuthenticationSchemes = @"Bearer,Negotiate")]
[ApiController]
[Route(@"api/[controller]")]
public sealed class VideoServersController : ControllerBase
{
    /// <summary>
    /// Used as the password whenever the request body carries a null password, both when a
    /// configuration is first added and when the password is updated.
    /// </summary>
    private const string AdminPasswordDefault = @"masterkey";

    /// <summary>
    /// Source of the request list, the live connection snapshot, per-server info, last errors and
    /// license-approved channel counts.
    /// </summary>
    private readonly IConnectedVideoServersWatcher _connectedServers;
    private readonly IAuthenticationService _authenticationService;
    private readonly IVideoServersPermissionsService _permissionsRepository;
    private readonly IVideoServersConfigurationRepository _serversRepository;
    private readonly IRolesRepository _rolesRepository;
    /// <summary>
    /// Holds the typed factory passed to the constructor, through the base interface; it builds
    /// every reporter and supplies the localized error texts.
    /// </summary>
    private readonly IWebApiReportersFactory _reportersFactory;

    /// <summary>
    /// These three caches are keyed by server id and are read without touching the configuration
    /// repository.
    /// </summary>
    private readonly IServerAddressesCache<VideoServerId> _serverAddressesCache;
    private readonly ITitlesCache<VideoServerId> _titlesCache;
    private readonly IVideoServersComponentsDescriptionsCache _componentsDescriptionsCache;

    public VideoServersController(IConnectedVideoServersWatcher connectedServers,
                                  IAuthenticationService authenticationService,
                                  IVideoServersPermissionsService permissionsRepository,
                                  IVideoServersConfigurationRepository serversRepository,
                                  IRolesRepository rolesRepository,
                                  ITitlesCache<VideoServerId> titlesCache,
                                  IVideoServersComponentsDescriptionsCache componentsDescriptionsCache,
                                  IServerAddressesCache<VideoServerId> serverAddressesCache,
                                  ITypedWebApiReportersFactory<VideoServersController> reportersFactory)
    {
        _connectedServers = connectedServers;
        _authenticationService = authenticationService;
        _permissionsRepository = permissionsRepository;
        _serversRepository = serversRepository;
        _rolesRepository = rolesRepository;
        _titlesCache = titlesCache;
        _componentsDescriptionsCache = componentsDescriptionsCache;
        _serverAddressesCache = serverAddressesCache;
        _reportersFactory = reportersFactory;
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.AdminRoleRequirements)]
    [HttpGet(@"Capabilities")]
    public ActionResult<RepositoryCapabilities> GetCapabilities()
    {
        // Returns the repository's capabilities object as it is, with no per-request work.
        return Ok(_serversRepository.Capabilities);
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.AdminRoleRequirements)]
    [HttpGet(@"new")]
    public ActionResult<IReadOnlyList<RequestsListEntry>> GetRequestsList()
    {
        // Each request is projected to timestamp, id, remote host and title; other request data,
        // such as the public key, stays out of the response.
        var requests = _connectedServers.GetRequests();

        return Ok(requests.Select(static request => new RequestsListEntry(request.Timestamp,
                                                                          request.Id, request.RemoteHost,
                                                                          request.Title))
                          .ToList());
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.AdminRoleRequirements)]
    [HttpDelete(@"new")]
    public ActionResult ClearRequestsList()
    {
        // Always answers 204, whether or not there were any requests to clear.
        _connectedServers.ClearRequests();

        return NoContent();
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.AdminRoleRequirements)]
    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<LicensedServersListEntry>>> GetConfiguredAsync()
    {
        ErrorsList errorsList = new();

        // The reporter records repository failures into errorsList; that list is the only error
        // channel for this action.
        using var reporter = _reportersFactory.CreateRepositoryReporter(errorsList);

        var savedInformation = await _serversRepository
                                    .GetAllAsync(reporter, HttpContext.RequestAborted);

        // A null result means the read failed, so the recorded errors become the response instead
        // of an empty list.
        if (savedInformation is null)
            return errorsList.BuildResult();

        // The converter is built once from a single snapshot, so every entry in the response is
        // judged against the same connection state.
        var converter = new VideoServerConverter(_connectedServers.GetSnapshot(), _titlesCache, _serverAddressesCache);

        // Each saved entry is mapped with two lookup callbacks, so the last error and approved
        // channel count come from the watcher per server id.
        var result = savedInformation.Select(identity => converter.ToLicensedServersListEntryAsync(
                                                identity, _connectedServers.TryGetLastError,
                                                _connectedServers.TryGetLicenseApprovedChannelsCount));

        return Ok(result);
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.AdminRoleRequirements)]
    [HttpPost(@"{serverId}")]
    public async Task<ActionResult> SetConfiguredAsync([FromRoute] VideoServerId serverId,
                                                       [FromBody, BindRequired] ChangePasswordRequest changePassword)
    {
        // A configuration can only be created for an id that still has a request in the watcher's
        // list; public key and title are taken from that request, not from the body.
        var request = _connectedServers.GetRequests().FirstOrDefault(r => r.Id == serverId);

        if (request is null)
            return BadRequest(string.Format(_reportersFactory.Localization.NoServersRequestFound, serverId));

        ErrorsList errorsList = new();

        using var reporter = _reportersFactory.CreateAddConfigurationReporter(serverId, errorsList);

        var configuration = new VideoServerConfiguration(serverId, request.PublicKey,
                                                         changePassword?.Password ?? AdminPasswordDefault,
                                                         request.Title);

        // The returned value is not inspected; success or failure is judged solely by whether the
        // reporter added errors to errorsList.
        await _serversRepository.TryAddServerConfigurationAsync(configuration, reporter, HttpContext.RequestAborted);

        return errorsList.HasErrors
                   ? errorsList.BuildResult()
                   : NoContent();
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.AdminRoleRequirements)]
    [HttpPatch(@"{serverId}/password")]
    public async Task<ActionResult> UpdatePasswordAsync([FromRoute] VideoServerId serverId,
                                                        [FromBody, BindRequired] ChangePasswordRequest changePassword)
    {
        ErrorsList errorsList = new();

        using var reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errorsList);

        // An unknown server id is not checked here; any such failure reaches the client only
        // through the reporter's errors.
        await _serversRepository.TryUpdatePasswordAsync(serverId, changePassword.Password ?? AdminPasswordDefault,
                                                        reporter, HttpContext.RequestAborted);

        return errorsList.HasErrors
                   ? errorsList.BuildResult()
                   : NoContent();
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.AdminRoleRequirements)]
    [HttpDelete(@"{serverId}")]
    public async Task<ActionResult> RemoveConfiguredAsync([FromRoute] VideoServerId serverId,
                                                          [FromQuery] bool updateUsers)
    {
        ErrorsList errorsList = new();

        using var reporter = _reportersFactory.CreateServerConfigurationReporter(serverId, errorsList);

        // Removing the configuration and removing the server from roles share one reporter and one
        // ErrorsList, so errors from both steps are combined in one response.
        await _serversRepository.TryRemoveServerConfigurationAsync(serverId, reporter, HttpContext.RequestAborted);

        // Role cleanup runs only when the query flag is true, and a missing flag binds as false;
        // it runs even if the removal above reported errors.
        if (updateUsers)
            await _rolesRepository.RemoveServerForAllRolesAsync(serverId, reporter, HttpContext.RequestAborted);

        return errorsList.HasErrors
                   ? errorsList.BuildResult()
                   : NoContent();
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.DenyAnonymousAuthorizationRequirement)]
    [HttpGet(@"{serverId}/channels")]
    public async Task<ActionResult<IReadOnlyList<ChannelDescription>>> GetChannels([FromRoute] VideoServerId serverId)
    {
        // localErrors only gathers user-resolution failures, which are answered with 401 instead
        // of the default status.
        ErrorsList localErrors = new();

        using var unlockUser = _reportersFactory
                              .CreateUserOperationReporter(User.Identity?.Name, localErrors, LogLevel.Error);

        // The user is taken from the claims or, failing that, looked up through the authentication
        // service; null means neither worked.
        var user = await User.TryGetUserFromClaimsOrRepository(_authenticationService, unlockUser,
                                                               HttpContext.RequestAborted);

        if (user is null)
            return localErrors.BuildResult(StatusCodes.Status401Unauthorized);

        // The server must be connected, because its live info supplies the channel count;
        // otherwise a server-disconnected result is returned.
        if (!_connectedServers.TryGetServerInfo(serverId, out var info))
            return ErrorsFactory.ServerDisconnected(_reportersFactory.Localization);

        // Builds every channel index from 0 up to ChannelsCount - 1, for example ChannelsCount 3
        // gives [0, 1, 2]; a count of 0 gives an empty array, which the permission check rejects
        // as a bad request.
        var allChannels = Enumerable.Range(0, info.ChannelsCount)
                                    .Select(static i => (uint) i)
                                    .ToArray();

        var checkPermissions = await CheckUserHasConnectPermissionsFor(user.Id, serverId, allChannels,
                                                                       HttpContext.RequestAborted);

        if (!checkPermissions.Success)
            return checkPermissions.ErrorResult;

        var channelsTitles = _titlesCache.GetChannelsTitlesCache(serverId);

        // Only the channels the permission check returned are listed, so a user allowed [1] of [0,
        // 1, 2] sees just channel 1; a channel with no cached title gets a null title.
        var result = checkPermissions.Channels
                                     .Select(index => new
                                                      {
                                                          HaveTitle = channelsTitles.TryGetValue(index, out var ch),
                                                          Title     = ch,
                                                          Index     = index
                                                      })
                                     .Select(p => new ChannelDescription(p.Index, p.HaveTitle ? p.Title : null))
                                     .ToList();

        return Ok(result);
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.DenyAnonymousAuthorizationRequirement)]
    [HttpGet(@"{serverId}/channels/{channelId}/pins")]
    public async Task<ActionResult<IReadOnlyList<ChannelPinDescription>>> GetChannelPins(
        [FromRoute] VideoServerId serverId,
        [FromRoute] uint channelId)
    {
        ErrorsList localErrors = new();

        using var unlockUser = _reportersFactory
                              .CreateUserOperationReporter(User.Identity?.Name, localErrors, LogLevel.Error);

        var user = await User.TryGetUserFromClaimsOrRepository(_authenticationService, unlockUser,
                                                               HttpContext.RequestAborted);
        if (user is null)
            return localErrors.BuildResult(StatusCodes.Status401Unauthorized);

        // Checks permission for just the requested channel; unlike GetChannels, the server's
        // connection state is not checked first.
        var checkPermissions = await CheckUserHasConnectPermissionsFor(user.Id, serverId,
                                                                       Enumerable.Repeat(channelId, 1).ToArray(),
                                                                       HttpContext.RequestAborted);
        if (!checkPermissions.Success)
            return checkPermissions.ErrorResult;

        // A second ErrorsList keeps pin-reading errors apart from user-resolution errors, so they
        // are answered with BuildResult's default status instead of 401.
        ErrorsList errorsList = new();

        using var reporter = _reportersFactory.CreateServerPropertiesReaderReporter<VideoServerId>(errorsList,
                                                                                                   LogLevel.Error);

        // The pins come from the component-descriptions cache; a false return means the reporter
        // recorded why, and those errors are returned.
        if (!_componentsDescriptionsCache.TryGetCameraOutPinsDescriptions(serverId, channelId, reporter,
                                                                          out var pins))
            return errorsList.BuildResult();

        var result = pins.Select(static r => new ChannelPinDescription(r.PinId, r.Name))
                         .ToArray();

        return Ok(result);
    }

    [Authorize(Policy = RolesExtensions.PolicyNames.DenyAnonymousAuthorizationRequirement)]
    [HttpGet(@"{serverId}/userEvents")]
    public async Task<ActionResult<IReadOnlyList<UserEventDescription>>> GetUserEventsAsync(
        [FromRoute] VideoServerId serverId)
    {
        ErrorsList localErrors = new();

        using var unlockUser = _reportersFactory
                              .CreateUserOperationReporter(User.Identity?.Name, localErrors, LogLevel.Error);

        var user = await User.TryGetUserFromClaimsOrRepository(_authenticationService, unlockUser,
                                                               HttpContext.RequestAborted);
        if (user is null)
            return localErrors.BuildResult(StatusCodes.Status401Unauthorized);

        // Uses the overload without channels, so access is checked for the server as a whole and
        // an empty channel result is not turned into Forbidden.
        var checkPermissions = await CheckUserHasConnectPermissionsFor(user.Id, serverId,
                                                                       HttpContext.RequestAborted);
        if (!checkPermissions.Success)
            return checkPermissions.ErrorResult;

        ErrorsList errorsList = new();

        using var reporter = _reportersFactory.CreateServerPropertiesReaderReporter<VideoServerId>(errorsList,
                                                                                                   LogLevel.Error);

        // A null result means the events could not be read, and the reporter's recorded errors are
        // returned instead.
        var events = await _componentsDescriptionsCache
                          .TryGetUserEventsDescriptionsAsync(serverId, reporter, HttpContext.RequestAborted);

        if (events is null)
            return errorsList.BuildResult();

        var result = events.Select(static r => new UserEventDescription(r.EventId, r.Name))
                           .ToArray();

        return Ok(result);
    }

    /// <summary>
    /// Checks connect permission for an explicit, non-empty list of channels and treats a check
    /// that leaves no channels as Forbidden.
    /// </summary>
    private async Task<CheckPermissionsResult> CheckUserHasConnectPermissionsFor(UserId userId,
                                                                                 VideoServerId serverId,
                                                                                 IReadOnlyList<uint> channelsIndexes,
                                                                                 CancellationToken cancellationToken)
    {
        // An empty list is refused before any permission lookup is made, with a localized
        // bad-request result.
        if (channelsIndexes.Count == 0)
            return new CheckPermissionsResult(false,
                                              Array.Empty<uint>(),
                                              ErrorsFactory.BadRequestResult(_reportersFactory
                                                                                .Localization.ChannelsListIsEmptyError));

        // A new helper is created for each call, bound to this user and to the shared services and
        // reporters factory.
        var checkResult = await new PermissionsChecksHelper(userId, _authenticationService,
                                                            _permissionsRepository,
                                                            _reportersFactory)
                               .CheckUserHasConnectPermissionsFor(serverId, channelsIndexes, cancellationToken);

        // If the helper allows none of the asked channels, a Forbidden result replaces its result;
        // otherwise its result, including any failure it reports, is passed through as is.
        return checkResult.Channels.Count == 0
                   ? new CheckPermissionsResult(false, Array.Empty<uint>(),
                                                ErrorsFactory.Forbidden(_reportersFactory.Localization))
                   : checkResult;
    }

    /// <summary>
    /// Passes an empty channel array straight to the helper, skipping the empty-list and
    /// empty-result checks of the other overload, so its result decides alone.
    /// </summary>
    private Task<CheckPermissionsResult> CheckUserHasConnectPermissionsFor(UserId userId,
                                                                           VideoServerId serverId,
                                                                           CancellationToken cancellationToken)
    {
        return new PermissionsChecksHelper(userId, _authenticationService,
                                           _permissionsRepository,
                                           _reportersFactory)
              .CheckUserHasConnectPermissionsFor(serverId, Array.Empty<uint>(), cancellationToken);
    }
}
