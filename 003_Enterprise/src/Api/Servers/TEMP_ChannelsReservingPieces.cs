// TEMP: a copy of ChannelsReservingController.PermissionsChecksHelper (channels reserving, issue 11), which
// VideoServersController uses, until ChannelsReservingController.cs is in the build; then deleted.
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.System;

namespace TelreRex.Enterprise.Api.ChannelsReserving;

public sealed class ChannelsReservingController : ControllerBase
{
    internal class PermissionsChecksHelper
    {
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

        public Task<CheckPermissionsResult> CheckUserHasConnectPermissionsFor(VideoServerId serverId,
            IEnumerable<uint> channelsIndexes, CancellationToken cancellationToken)
        {
            return CheckUserHasPermissionsFor(serverId, channelsIndexes, static p => p.CanConnect,
                static p => p.CanConnect, cancellationToken);
        }

        public Task<CheckPermissionsResult> CheckUserHasArchivePermissionsFor(VideoServerId serverId,
            IEnumerable<uint> channelsIndexes, CancellationToken cancellationToken)
        {
            return CheckUserHasPermissionsFor(serverId, channelsIndexes, static p => p.CanPlayArchive,
                static p => p.CanPlayArchive, cancellationToken);
        }

        private async Task<CheckPermissionsResult> CheckUserHasPermissionsFor(VideoServerId serverId,
            IEnumerable<uint> channelsIndexes, Func<Permissions, bool> checkServer, Func<ChannelPermissions, bool> checkChannel,
            CancellationToken cancellationToken)
        {
            if (_authenticationService.IsAdmin(_userId))
                return new CheckPermissionsResult(true, channelsIndexes.ToList(), null);

            ErrorsList errors = new(16);
            using var userOperationReporter = _reportersFactory.CreateUserOperationReporter(_userId,
                errors, LogLevel.Error);
            var user = await _authenticationService.TryGetUserByIdAsync(_userId, userOperationReporter, cancellationToken);
            if (user is null)
                return new CheckPermissionsResult(false, Array.Empty<uint>(), errors.BuildResult());

            errors = new ErrorsList(16);
            using var serverOperationReporter = _reportersFactory.CreateServerPermissionsCompositionReporter(_userId, serverId,
                errors, LogLevel.Error);
            var permissions = await _permissionsService.TryGetServerPermissionsCompositionAsync(user.Identity.Id, serverId,
                serverOperationReporter, cancellationToken);
            if (permissions is null)
                return new CheckPermissionsResult(false, Array.Empty<uint>(), errors.BuildResult());

            if (!checkServer(permissions.Server))
                return new CheckPermissionsResult(false, Array.Empty<uint>(), ErrorsFactory.Forbidden(_reportersFactory.Localization));

            var result = channelsIndexes.Where(channelIndex =>
                channelIndex < permissions.Channels.Count &&
                checkChannel(permissions.Channels[(int)channelIndex]))
                .ToList();
            return new CheckPermissionsResult(true, result, null);
        }
    }
}
