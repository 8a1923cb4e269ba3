/*
 * Serves the channel-reserving HTTP API, which is reachable only while the "ChannelsReserving"
 * feature flag is on. Admin-only actions read and update the reserving configuration: reserving
 * channels, backup servers, and which servers and channels can be reserved. They also list the
 * channels that are still free. Those actions all follow one pattern: create an ErrorsList, wrap
 * it in a reporter, call a storage, and turn any collected errors into the response. The three
 * history actions are open to any signed-in user. They resolve the caller, narrow the requested
 * channels to those with archive permission through the nested PermissionsChecksHelper, and read
 * the history storage using the server's current time.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Microsoft.FeatureManagement.Mvc;
using TelreRex.Enterprise.Api.ChannelsReserving.Converters;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.System;
using TelreRex.Enterprise.SDK.API.ChannelsReservingApi;
using TelreRex.Enterprise.SDK.API.VideoServersApi;
using System.Diagnostics.CodeAnalysis;
using ReservingChannelDescription = TelreRex.Enterprise.SDK.API.ChannelsReservingApi.ReservingChannelDescription;

namespace TelreRex.Enterprise.Api.ChannelsReserving;

/// <summary>
/// Callers may authenticate with either the Bearer or the Negotiate scheme, and each action adds
/// its own authorization policy on top.
/// </summary>
[FeatureGate("ChannelsReserving")]
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
[Route("api/[controller]")]
[ApiController]
public sealed class ChannelsReservingController : ControllerBase
{
    /// <summary>
    /// Works out which of a set of requested channel indexes one user may use on one video server.
    /// It is built per check with the user's id, so an instance serves exactly one user.
    /// </summary>
    internal class PermissionsChecksHelper
    {
        /// <summary>
        /// MemberNotNullWhen tells the compiler that ErrorResult is non-null whenever Success is
        /// false, so callers can return it after a failed check without a null warning.
        /// </summary>
        public sealed record CheckPermissionsResult
        (
            [property: MemberNotNullWhen(false, "ErrorResult")]
            bool Success,
            IReadOnlyList<uint> Channels,
            ActionResult? ErrorResult
        );

        private readonly UserId _userId;
        private readonly IAuthenticationService _authenticationService;
        private readonly IVideoServersPermissionsService _permissionsService;
        private readonly IWebApiReportersFactory _reportersFactory;

        public PermissionsChecksHelper(UserId userId, IAuthenticationService authenticationService, IVideoServersPermissionsService permissionsRepository,
            IWebApiReportersFactory reportersFactory)
        {
            _userId = userId;
            _authenticationService = authenticationService;
            _permissionsService = permissionsRepository;
            _reportersFactory = reportersFactory;
        }

        /// <summary>
        /// Checks connect rights, applying the same CanConnect flag at server level and at channel
        /// level.
        /// </summary>
        public Task<CheckPermissionsResult> CheckUserHasConnectPermissionsFor(VideoServerId serverId,
            IEnumerable<uint> channelsIndexes, CancellationToken cancellationToken)
        {
            return CheckUserHasPermissionsFor(serverId, channelsIndexes, static p => p.CanConnect,
                static p => p.CanConnect, cancellationToken);
        }

        /// <summary>
        /// Checks archive-playback rights through the CanPlayArchive flag; the controller's history
        /// actions go through this one.
        /// </summary>
        public Task<CheckPermissionsResult> CheckUserHasArchivePermissionsFor(VideoServerId serverId,
            IEnumerable<uint> channelsIndexes, CancellationToken cancellationToken)
        {
            return CheckUserHasPermissionsFor(serverId, channelsIndexes, static p => p.CanPlayArchive,
                static p => p.CanPlayArchive, cancellationToken);
        }

        /// <summary>
        /// First the user is looked up, then that user's permission composition for the server. The
        /// server-level predicate gates the whole server, and the channel-level predicate then
        /// filters the requested indexes one by one. On a failure the result carries no channels
        /// plus an error result, and on success the result holds the permitted subset, which may be
        /// empty.
        /// </summary>
        private async Task<CheckPermissionsResult> CheckUserHasPermissionsFor(VideoServerId serverId,
            IEnumerable<uint> channelsIndexes, Func<Permissions, bool> checkServer, Func<ChannelPermissions, bool> checkChannel,
            CancellationToken cancellationToken)
        {
            // Administrators skip every lookup and receive all requested indexes unchanged,
            // including any that are past the server's channel count.
            if (_authenticationService.IsAdmin(_userId))
                return new CheckPermissionsResult(true, channelsIndexes.ToList(), null);

            ErrorsList errors = new(capacity: 16);
            // The reporter copies lookup failures into errors, and BuildResult turns them into the
            // response. The using declaration disposes the reporter when the method returns.
            using var userOperationReporter = _reportersFactory.CreateUserOperationReporter(_userId,
                errors, LogLevel.Error);
            var user = await _authenticationService.TryGetUserByIdAsync(_userId, userOperationReporter, cancellationToken);
            if (user is null)
                return new CheckPermissionsResult(false, Array.Empty<uint>(), errors.BuildResult());

            // A new list keeps server-permission errors apart from any entries left over from the
            // user lookup, so the result reports only this step's failures.
            errors = new ErrorsList(capacity: 16);
            using var serverOperationReporter = _reportersFactory.CreateServerPermissionsCompositionReporter(_userId, serverId,
                errors, LogLevel.Error);
            var permissions = await _permissionsService.TryGetServerPermissionsCompositionAsync(user.Identity.Id, serverId,
                serverOperationReporter, cancellationToken);
            if (permissions is null)
                return new CheckPermissionsResult(false, Array.Empty<uint>(), errors.BuildResult());

            // Without the server-level right, the request is refused outright, whatever the
            // per-channel flags say.
            if (!checkServer(permissions.Server))
                return new CheckPermissionsResult(false, Array.Empty<uint>(), ErrorsFactory.Forbidden(_reportersFactory.Localization));

            // The bounds test runs before the indexer, so the cast to int stays in range. For
            // example, with 4 channel entries and a request for [1, 5, 3] where channel 3 lacks
            // the right, index 5 is dropped as out of range and the result is [1].
            var result = channelsIndexes.Where(channelIndex =>
                channelIndex < permissions.Channels.Count &&
                checkChannel(permissions.Channels[(int)channelIndex]))
                .ToList();
            return new CheckPermissionsResult(true, result, null);
        }
    }

    /// <summary>
    /// All of these are injected and held for the controller's lifetime; the permissions helper
    /// gets its collaborators from here.
    /// </summary>
    private readonly IAuthenticationService _authenticationService;
    private readonly IVideoServersPermissionsService _permissionsRepository;
    private readonly IConnectedVideoServersWatcher _connectedServers;
    private readonly IChannelsReservingConfigStorage _channelsReservingConfigStorage;
    private readonly IChannelsReservingHistoryStorage _channelsReservingHistoryStorage;
    private readonly ITitlesCache<VideoServerId> _titlesCache;
    private readonly IServerAddressesCache<VideoServerId> _addressesCache;
    private readonly IWebApiReportersFactory _reportersFactory;
    private readonly ITimesService<VideoServerId> _timesService;

    public ChannelsReservingController(IAuthenticationService authenticationService, IVideoServersPermissionsService permissionsRepository,IConnectedVideoServersWatcher connectedServers,
        IChannelsReservingConfigStorage channelsReservingConfigStorage, IChannelsReservingHistoryStorage channelsReservingHistoryStorage,
        ITitlesCache<VideoServerId> titlesCache, IServerAddressesCache<VideoServerId> addressesCache, ITimesService<VideoServerId> timesService,
        ITypedWebApiReportersFactory<ChannelsReservingController> reportersFactory)
    {
        _authenticationService = authenticationService;
        _permissionsRepository = permissionsRepository;
        _connectedServers = connectedServers;
        _channelsReservingConfigStorage = channelsReservingConfigStorage;
        _channelsReservingHistoryStorage = channelsReservingHistoryStorage;
        _titlesCache = titlesCache;
        _addressesCache = addressesCache;
        _timesService = timesService;
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// Returns every configured reserving channel, adding titles from the titles cache during
    /// conversion.
    /// </summary>
    [HttpGet("reservingChannels")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<ReservingChannelDescription>>> GetReservingChannelsDescriptionsAsync()
    {
        var errors = new ErrorsList(capacity: 16);
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);

        var descriptions =
            await _channelsReservingConfigStorage.GetReservingChannelsDescriptionsAsync(repositoryReporter,
                HttpContext.RequestAborted);

        // Storage failures arrive as entries in errors through the reporter, not as exceptions, so
        // this check is the only point where they turn into an error response.
        if (errors.HasErrors)
            return errors.BuildResult();

        return Ok(descriptions.Convert(_titlesCache));
    }

    /// <summary>
    /// Replaces the stored reserving-channel descriptions with the request body. BindRequired makes
    /// a missing body a model-binding error, and the action answers 204 on success.
    /// </summary>
    [HttpPut("reservingChannels")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult> UpdateReservingChannelsDescriptionsAsync([FromBody, BindRequired] IReadOnlyList<ReservingChannelConfig> reservingChannels)
    {
        var errors = new ErrorsList(capacity: 16);
        using var userOperationReporter = _reportersFactory.CreateServersOperationReporter<VideoServerId>(errors, LogLevel.Error);

        await _channelsReservingConfigStorage.UpdateReservingChannelsDescriptionsAsync(reservingChannels.Convert(),
            userOperationReporter, HttpContext.RequestAborted);

        if (errors.HasErrors)
            return errors.BuildResult();

        return NoContent();
    }

    /// <summary>
    /// Lists the server's channels that are not yet used as reserving channels. A server that is
    /// not currently connected yields an empty list rather than an error.
    /// </summary>
    [HttpGet("{serverId}/reservableChannels")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<ChannelDescription>>> GetReservableChannelsAsync([FromRoute] VideoServerId serverId)
    {
        if (!_connectedServers.TryGetServerInfo(serverId, out var serverInfo))
            return Ok(Array.Empty<ChannelDescription>());

        var errors = new ErrorsList(capacity: 16);
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);

        var reservingChannels = await _channelsReservingConfigStorage.GetReservingChannelsDescriptionsAsync(serverId, repositoryReporter, HttpContext.RequestAborted);

        if (errors.HasErrors)
            return errors.BuildResult();

        // For example, with ChannelsCount 4 and reserving channels at indexes [1], the result is
        // channels 0, 2 and 3. A channel with no cached title gets a null title here.
        var reservingChannelsIndices = reservingChannels.Select(static r => r.Channel.Index).ToList();
        var channelsTitles = _titlesCache.GetChannelsTitlesCache(serverId);
        var channels = Enumerable.Range(0, serverInfo.ChannelsCount).Select(static i => (uint)i).Where(index => !reservingChannelsIndices.Contains(index))
            .Select(index => new ChannelDescription(index, channelsTitles.TryGetValue(index, out var title) ? title : null)).ToArray();

        return Ok(channels);
    }

    /// <summary>
    /// Returns the servers configured as backups, each enriched from the connected-servers snapshot
    /// and the title and address caches.
    /// </summary>
    [HttpGet("backupServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<ServersListEntry>>> GetBackupServersAsync()
    {
        var errors = new ErrorsList(capacity: 16);
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);

        var backupServers = await _channelsReservingConfigStorage.GetBackupVideoServersAsync(repositoryReporter, HttpContext.RequestAborted);

        if (errors.HasErrors)
            return errors.BuildResult();

        // The converter is built from one snapshot per request, so every entry in the list is
        // shaped against the same view of connected servers.
        var converter = new VideoServerConverter(_connectedServers.GetSnapshot(), _titlesCache, _addressesCache);

        // Select is lazy, so the conversion runs when the response is serialized, not at this
        // line.
        var list = backupServers.Select(x => converter.ToServersListEntry(x, _connectedServers.TryGetLastError));

        return Ok(list);
    }

    /// <summary>
    /// Returns the servers that storage reports as eligible to become backups, converted the same
    /// way as the backup list.
    /// </summary>
    [HttpGet("backupableServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<ServersListEntry>>> GetBackupableServersAsync()
    {
        var errors = new ErrorsList(capacity: 16);
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);

        var backupableServers = await _channelsReservingConfigStorage.GetBackupableVideoServersAsync(repositoryReporter, HttpContext.RequestAborted);

        if (errors.HasErrors)
            return errors.BuildResult();

        var converter = new VideoServerConverter(_connectedServers.GetSnapshot(), _titlesCache, _addressesCache);

        var list = backupableServers.Select(x => converter.ToServersListEntry(x, _connectedServers.TryGetLastError));

        return Ok(list);
    }

    /// <summary>
    /// Replaces the backup-server list. Failures from the config reporter come back as an error
    /// result, and success answers 204.
    /// </summary>
    [HttpPut("backupServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult> UpdateBackupVideoServersAsync(IReadOnlyList<VideoServerId> backupVideoServers)
    {
        var errors = new ErrorsList(capacity: 16);
        using var reporter = _reportersFactory.CreateChannelReservingConfigReporter(errors);

        await _channelsReservingConfigStorage.UpdateBackupVideoServers(backupVideoServers, reporter, HttpContext.RequestAborted);

        if (errors.HasErrors)
            return errors.BuildResult();

        return NoContent();
    }

    /// <summary>
    /// Returns the servers that storage reports as reservable, converted like the other server
    /// lists.
    /// </summary>
    [HttpGet("reservableServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<ServersListEntry>>> GetReservableServersAsync()
    {
        var errors = new ErrorsList(capacity: 16);
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);

        var reservableServers = await _channelsReservingConfigStorage.GetReservableVideoServersAsync(repositoryReporter, HttpContext.RequestAborted);

        if (errors.HasErrors)
            return errors.BuildResult();

        var converter = new VideoServerConverter(_connectedServers.GetSnapshot(), _titlesCache, _addressesCache);

        var list = reservableServers.Select(x => converter.ToServersListEntry(x, _connectedServers.TryGetLastError));

        return Ok(list);
    }

    /// <summary>
    /// Builds a tree of reservable servers, each with its free channels whose titles contain
    /// channelTitle. The free channels are worked out as in GetReservableChannelsAsync.
    /// String.Contains is ordinal and case-sensitive, and servers left with no matching channel are
    /// omitted.
    /// </summary>
    [HttpGet("filteredReservableServers")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<IReadOnlyList<FilteredVideoServersTreeItem>>> GetReservableServersAsync([FromQuery, BindRequired]string channelTitle)
    {
        var errors = new ErrorsList(capacity: 16);
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);

        var reservableServers = await _channelsReservingConfigStorage.GetReservableVideoServersAsync(repositoryReporter, HttpContext.RequestAborted);

        if (errors.HasErrors)
            return errors.BuildResult();

        var snapshot = _connectedServers.GetSnapshot();

        var list = new List<FilteredVideoServersTreeItem>();
        foreach (var server in reservableServers)
        {
            // Disconnected servers are skipped because their channel count is not known.
            if (!_connectedServers.TryGetServerInfo(server.ServerId, out var serverInfo))
                continue;

            // Each server gets a fresh error list. The first server whose reserving channels
            // cannot be read aborts the whole request with that error.
            errors = new ErrorsList(capacity: 16);
            using var reportsCollector = _reportersFactory.CreateRepositoryReporter(errors);

            var reservingChannels = await _channelsReservingConfigStorage.
                GetReservingChannelsDescriptionsAsync(server.ServerId, reportsCollector, HttpContext.RequestAborted);

            if (errors.HasErrors)
                return errors.BuildResult();

            var reservingChannelsIndices = reservingChannels.Select(static r => r.Channel.Index).ToList();
            var channelsTitles = _titlesCache.GetChannelsTitlesCache(server.ServerId);
            // Unlike the single-server listing, a channel with no cached title gets a localized
            // default name numbered from 1. Index 2 therefore formats the template with 3, and
            // that name is what the filter matches against.
            var channels = Enumerable.Range(0, serverInfo.ChannelsCount).Select(static i => (uint)i).
                Where(index => !reservingChannelsIndices.Contains(index)).
                Select(index => new ChannelDescription(index, channelsTitles.TryGetValue(index, out var title) ? title :
                    string.Format(_reportersFactory.Localization.DefaultChannelNameTemplate, (index + 1u)))).
                Where(r => r.Title.Contains(channelTitle)).ToArray();

            if (channels.Length == 0)
                continue;

            // The address comes from the snapshot taken before the loop; a server missing from it
            // gets a null address.
            var serverVersion = snapshot.FirstOrDefault(desc => desc.Id == server.ServerId);

            list.Add(new FilteredVideoServersTreeItem(server.ServerId, serverVersion?.Address.ToString(), server.LastKnownTitle, 
                _connectedServers.TryGetLastError(server.ServerId, out var lastError) ? lastError : null, channels));
        }

        return Ok(list);
    }

    /// <summary>
    /// Open to any non-anonymous user. Channel indexes come as repeated "c" query values, and
    /// records for channels the user cannot play back are never read.
    /// </summary>
    [HttpGet("history")]
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    public async Task<ActionResult<IReadOnlyList<ChannelReservingRecord>>> GetHistoryAsync
    (
        [FromQuery, BindRequired] VideoServerId serverId,
        [FromQuery(Name = "c"), BindRequired] IReadOnlyList<uint> channelsIndexes,
        [FromQuery, BindRequired] DateTime start,
        [FromQuery, BindRequired] DateTime end
    )
    {
        var errors = new ErrorsList(capacity: 16);
        using var userOperationReporter = _reportersFactory.CreateUserOperationReporter(User.Identity?.Name, errors, LogLevel.Error);
        // Resolves the caller from the request's claims through ClaimsIdentityHelper, with the
        // authentication service passed along. If that fails, the collected errors are returned
        // with status 401.
        var userIdentity = await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository(User, _authenticationService, userOperationReporter, HttpContext.RequestAborted);
        if (userIdentity == null)
            return errors.BuildResult(StatusCodes.Status401Unauthorized);

        // From here on only permissionChannels is used; the raw request list is not passed on.
        var (success, permissionChannels, errorResult) = await CheckUserHasPermissionsFor
            (userIdentity.Id, serverId, channelsIndexes, HttpContext.RequestAborted);
        if (!success)
            return errorResult;

        // Reading history needs the server's current time, so a server without a known time is
        // reported as not found before storage is touched.
        if (!_timesService.TryGetServerTime(serverId, out DateTime serverTime))
            return ErrorsFactory.ServerNotFound(_reportersFactory.Localization);

        // A fresh list keeps errors from the user lookup out of the history-read result.
        errors = new ErrorsList(capacity: 16);
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);
        var records = await _channelsReservingHistoryStorage.ReadHistoryAsync(serverId, permissionChannels, new TimeRange(start, end),
            serverTime, repositoryReporter, HttpContext.RequestAborted);
        if (errors.HasErrors)
            return errors.BuildResult();

        return Ok(records);
    }

    /// <summary>
    /// Works like GetHistoryAsync but asks the storage for records around a single point in time
    /// instead of a range.
    /// </summary>
    [HttpGet("history/nearby")]
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    public async Task<ActionResult<IReadOnlyList<ChannelReservingRecord>>> GetNearbyHistoryAsync
    (
        [FromQuery, BindRequired] VideoServerId serverId,
        [FromQuery(Name = "c"), BindRequired] IReadOnlyList<uint> channelsIndexes,
        [FromQuery, BindRequired] DateTime time
    )
    {
        var errors = new ErrorsList(capacity: 16);
        using var userOperationReporter = _reportersFactory.CreateUserOperationReporter(User.Identity?.Name, errors, LogLevel.Error);
        var userIdentity = await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository(User, _authenticationService, userOperationReporter, HttpContext.RequestAborted);
        if (userIdentity == null)
            return errors.BuildResult(StatusCodes.Status401Unauthorized);

        var (success, permissionChannels, errorResult) = await CheckUserHasPermissionsFor
            (userIdentity.Id, serverId, channelsIndexes, HttpContext.RequestAborted);
        if (!success)
            return errorResult;

        if (!_timesService.TryGetServerTime(serverId, out DateTime serverTime))
            return ErrorsFactory.ServerNotFound(_reportersFactory.Localization);

        errors = new ErrorsList(capacity: 16);
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);
        var records = await _channelsReservingHistoryStorage.ReadNearbyHistoryAsync(serverId, permissionChannels, time,
            serverTime, repositoryReporter, HttpContext.RequestAborted);
        if (errors.HasErrors)
            return errors.BuildResult();

        return Ok(records);
    }

    /// <summary>
    /// Works like GetHistoryAsync but returns per-channel day summaries and takes no time
    /// parameter.
    /// </summary>
    [HttpGet("historyDays")]
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    public async Task<ActionResult<IReadOnlyList<DaysOfChannelHistory>>> GetHistoryDaysAsync
    (
        [FromQuery, BindRequired] VideoServerId serverId,
        [FromQuery(Name = "c"), BindRequired] IReadOnlyList<uint> channelsIndexes
    )
    {
        var errors = new ErrorsList(capacity: 16);
        using var userOperationReporter = _reportersFactory.CreateUserOperationReporter(User.Identity?.Name, errors, LogLevel.Error);
        var userIdentity = await ClaimsIdentityHelper.TryGetUserFromClaimsOrRepository(User, _authenticationService, userOperationReporter, HttpContext.RequestAborted);
        if (userIdentity == null)
            return errors.BuildResult(StatusCodes.Status401Unauthorized);

        var (success, permissionChannels, errorResult) = await CheckUserHasPermissionsFor
            (userIdentity.Id, serverId, channelsIndexes, HttpContext.RequestAborted);
        if (!success)
            return errorResult;

        if (!_timesService.TryGetServerTime(serverId, out DateTime serverTime))
            return ErrorsFactory.ServerNotFound(_reportersFactory.Localization);

        errors = new ErrorsList(capacity: 16);
        using var repositoryReporter = _reportersFactory.CreateRepositoryReporter(errors);
        var records = await _channelsReservingHistoryStorage.ReadDaysHistoryAsync(serverId, permissionChannels,
            serverTime, repositoryReporter, HttpContext.RequestAborted);

        if (errors.HasErrors)
            return errors.BuildResult();

        return Ok(records);
    }

    /// <summary>
    /// The shared permission gate for the history actions. An empty request is answered with 400
    /// before any lookup, and otherwise the helper is built for the resolved user id and asked for
    /// archive rights.
    /// </summary>
    private async Task<PermissionsChecksHelper.CheckPermissionsResult> CheckUserHasPermissionsFor(UserId userId, VideoServerId serverId, IReadOnlyList<uint> channelsIndexes,
        CancellationToken cancellationToken)
    {
        if (channelsIndexes.Count == 0)
            return new PermissionsChecksHelper.CheckPermissionsResult(false, Array.Empty<uint>(), ErrorsFactory.BadRequestResult(_reportersFactory.Localization.ChannelsListIsEmptyError));

        var permissionsChecker = new PermissionsChecksHelper(userId, _authenticationService, _permissionsRepository, _reportersFactory);
        var (success, channels, errorResult) =
            await permissionsChecker.CheckUserHasArchivePermissionsFor(serverId, channelsIndexes, cancellationToken);

        // An empty permitted set is answered with Forbidden, whatever the helper reported. For
        // example, a non-admin request whose indexes are all out of range or lack archive rights
        // is refused here rather than returning empty history.
        if (channels.Count == 0)
            return new PermissionsChecksHelper.CheckPermissionsResult(false, Array.Empty<uint>(), ErrorsFactory.Forbidden(_reportersFactory.Localization));

        return new PermissionsChecksHelper.CheckPermissionsResult(success, channels, errorResult);
    }
}
