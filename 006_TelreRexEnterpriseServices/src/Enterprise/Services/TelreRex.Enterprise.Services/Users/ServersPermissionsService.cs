/*
 * Works out what a user, or a given list of roles, may do on video servers and analytics servers,
 * by reading each role's stored permissions for one server from the roles repository and combining
 * them. Methods that take a user first resolve the user's roles through RoleHelper, then fold the
 * per-role permissions together with Compose. For video servers, a user's combined result is then
 * trimmed to the number of channels the license approves. The filter methods run the single-server
 * check once per server id, wrapping the caller's multi-server reporter so each report carries
 * that server id. Every loop stops early on cancellation and returns what it has gathered so far.
 */
using Microsoft.Extensions.Logging;

using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Users;

public sealed partial class ServersPermissionsService : IVideoServersPermissionsService, IAnalyticsServersPermissionsService
{
    private IRolesRepository RolesRepository { get; }
    private IReportersFactory ReportersFactory { get; }

    /// <summary>
    /// Asks for the licensed channel count of a video server; a false return is treated as a count
    /// of 0 in TryGetServerPermissionsCompositionAsync.
    /// </summary>
    private readonly TryGetLicenseApprovedChannelsCountHandler _tryGetLicenseApprovedChannelsCount;

    public ServersPermissionsService(IRolesRepository rolesRepository, TryGetLicenseApprovedChannelsCountHandler tryGetLicenseApprovedChannelsCount, IReportersFactory reportersFactory)
    {
        RolesRepository = rolesRepository;
        _tryGetLicenseApprovedChannelsCount = tryGetLicenseApprovedChannelsCount;
        ReportersFactory = reportersFactory;
    }

    /// <summary>
    /// Adapts a reporter meant for many servers to the single-server reporter interface by binding
    /// one server id, so ServerNotFound can pass that id along while the other reports are
    /// forwarded unchanged.
    /// </summary>
    private class ServerOperationReporterWrapper<TServerId> : IServerOperationReporter<TServerId> where TServerId : IServerId
    {
        private TServerId _serverId;
        private IServersOperationReporter<TServerId> _reporter;
        public ServerOperationReporterWrapper(TServerId serverId, IServersOperationReporter<TServerId> reporter)
        {
            _serverId = serverId;
            _reporter = reporter;
        }
        public void Dispose() { }
        public void ServerNotFound() => _reporter.ServerNotFound(_serverId);
        public void OperationCanceled() => _reporter.OperationCanceled();
        public void UnknownError(Exception ex) => _reporter.UnknownError(ex);
        public void NotImplemented(string operationDescription = "") => _reporter.NotImplemented(operationDescription);
        public void UnsupportedType(Type type) => _reporter.UnsupportedType(type);
        public void UnsupportedEnumValue(object value) => _reporter.UnsupportedEnumValue(value);
        public void ConnectionClosed(Exception ex) => _reporter.ConnectionClosed(ex);
        public void InsufficientAccessRights(Exception ex) => _reporter.InsufficientAccessRights(ex);
        public void DatabaseIntegrityViolated(string message) => _reporter.DatabaseIntegrityViolated(message);
    }

    private partial class ServerPermissionsOperationReporterWrapper<TServerId> : ServerOperationReporterWrapper<TServerId>, IServerPermissionsOperationReporter<TServerId> where TServerId : IServerId
    {
        /// <summary>
        /// Receives the RoleNotFound report, which the base wrapper's reporter has no member for.
        /// </summary>
        private IServersPermissionsOperationReporter<TServerId> _permissionsReporter;
        public void RoleNotFound(RoleId roleId) => _permissionsReporter.RoleNotFound(roleId);
    }

    private sealed partial class ServerPermissionsCompositionReporterWrapper<TServerId> : ServerPermissionsOperationReporterWrapper<TServerId>, IServerPermissionsCompositionReporter<TServerId> where TServerId : IServerId
    {
        /// <summary>
        /// Receives the composition-specific reports, such as a user not being found, that the
        /// operation reporter has no members for.
        /// </summary>
        private IServersPermissionsCompositionReporter<TServerId> _compositionReporter;
        public void GuardantError(string error) => _compositionReporter.GuardantError(error);
        public void DemoModeDataDetected() => _compositionReporter.DemoModeDataDetected();
        public void KeyModeDataDetected() => _compositionReporter.KeyModeDataDetected();
        public void UnknownEncodeMethod(int methodCode) => _compositionReporter.UnknownEncodeMethod(methodCode);
        public void UserNotFound() => _compositionReporter.UserNotFound();
    }

    public void Dispose() { }

    /// <summary>
    /// Returns true only if a composition exists and its Server.CanConnect is true; a user with no
    /// roles, or whose roles have no permissions on this server, gets false.
    /// </summary>
    public async Task<bool> IsServerAllowedAsync(UserId userId, VideoServerId serverId, IServerPermissionsCompositionReporter<VideoServerId> reporter, CancellationToken cancellationToken)
        => await TryGetServerPermissionsCompositionAsync(userId, serverId, reporter, cancellationToken) is { Server.CanConnect: true };

    /// <summary>
    /// Skips role resolution and the license channel trimming; neither changes Server.CanConnect.
    /// </summary>
    public async Task<bool> IsServerAllowedAsync(IReadOnlyList<RoleId> roleIds, VideoServerId serverId, IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
        => await TryGetServerPermissionsCompositionAsync(roleIds, serverId, reporter, cancellationToken) is { Server.CanConnect: true };

    public async Task<IReadOnlyList<VideoServerId>> FilterAllowedServersAsync(UserId userId, IReadOnlyList<VideoServerId> serversIds, IServersPermissionsCompositionReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        // The loop does not throw on cancellation: servers not yet checked are left out and the
        // partial list is returned.
        var result = new List<VideoServerId>(serversIds.Count);

        foreach (VideoServerId serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            // A new wrapper per server, so reports raised while checking this server carry its id.
            var reporterWrapper = new ServerPermissionsCompositionReporterWrapper<VideoServerId>(serverId, reporter);

            if (await TryGetServerPermissionsCompositionAsync(userId, serverId, reporterWrapper, cancellationToken) is { Server.CanConnect: true })
                result.Add(serverId);
        }

        return result;
    }

    public async Task<IReadOnlyList<VideoServerId>> FilterAllowedServersAsync(IReadOnlyList<RoleId> roleIds, IReadOnlyList<VideoServerId> serversIds, IServersPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        var result = new List<VideoServerId>(serversIds.Count);

        foreach (VideoServerId serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var reporterWrapper = new ServerPermissionsOperationReporterWrapper<VideoServerId>(serverId, reporter);

            if (await TryGetServerPermissionsCompositionAsync(roleIds, serverId, reporterWrapper, cancellationToken) is { Server.CanConnect: true })
                result.Add(serverId);
        }

        return result;
    }

    /// <summary>
    /// The caller's reporter goes into the role lookup as well, so role-search problems are
    /// reported to it, unlike the list and analytics methods, which use a separate search reporter.
    /// </summary>
    public async Task<ServerPermissions?> TryGetServerPermissionsCompositionAsync(UserId userId, VideoServerId serverId, IServerPermissionsCompositionReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        IReadOnlyList<RoleIdentity>? roles = await RoleHelper.TryGetAllRolesForUserAsync(RolesRepository, userId, reporter, cancellationToken);

        if (roles == null)
            return null;

        ServerPermissions? result = await TryGetServerPermissionsCompositionAsync(roles.Select(r => r.Id).ToList(), serverId, reporter, cancellationToken);

        if (result == null)
            return null;

        // Failing to read the license count gives 0, which makes FilterChannelsPermissions blank
        // every channel when at least one exists.
        if (!_tryGetLicenseApprovedChannelsCount(serverId, out uint licenseApprovedChannelsCount))
            licenseApprovedChannelsCount = 0;

        result = FilterChannelsPermissions(result, licenseApprovedChannelsCount);

        return result;
    }

    /// <summary>
    /// Folds the permissions of each role in list order: the first non-null result is kept as is,
    /// and each later one is composed into it. Roles with no permissions on the server are skipped.
    /// If the role list is empty, or no role has permissions on the server, the result is null. For
    /// roles A, B and C, where A has none, the result is B.Compose(C).
    /// </summary>
    private async Task<ServerPermissions?> TryGetServerPermissionsCompositionAsync(IReadOnlyList<RoleId> roleIds, VideoServerId serverId, IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        ServerPermissions? result = null;

        foreach (RoleId roleId in roleIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            ServerPermissions? permissions = await RolesRepository.TryGetServerPermissionsAsync(roleId, serverId, reporter, cancellationToken);

            if (permissions != null)
                result = result == null ? permissions : result.Compose(permissions);
        }

        return result;
    }

    public async Task<IReadOnlyList<ServerPermissionsListEntry<ServerPermissions>>> TryGetServerPermissionsListAsync(UserId userId, VideoServerId serverId, IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        // Role-search problems are collected in errors and logged at Warning by the search
        // reporter, which the using statement disposes; they are not passed to the caller's
        // reporter.
        var errors = new LastErrorContainer();
        using ISearchAllRolesForUserReporter searchReporter = ReportersFactory.CreateSearchAllRolesForUserReporter(userId, errors, LogLevel.Warning);

        IReadOnlyList<RoleIdentity>? roles = await RoleHelper.TryGetAllRolesForUserAsync(RolesRepository, userId, searchReporter, cancellationToken);

        // Any recorded search error gives an empty list even when some roles were found, so a
        // partly failed lookup never yields a partial list.
        if (roles == null || errors.HasErrors)
            return [];

        return await TryGetServerPermissionsListAsync(roles, serverId, reporter, cancellationToken);
    }

    /// <summary>
    /// Unlike the composition methods, this keeps each role's permissions separate, as one entry
    /// per role that has permissions on the server, paired with that role's identity. Roles without
    /// permissions produce no entry.
    /// </summary>
    private async Task<IReadOnlyList<ServerPermissionsListEntry<ServerPermissions>>> TryGetServerPermissionsListAsync(IEnumerable<RoleIdentity> roles, VideoServerId serverId, IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        var result = new List<ServerPermissionsListEntry<ServerPermissions>>();

        foreach (RoleIdentity role in roles.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            ServerPermissions? permissions = await RolesRepository.TryGetServerPermissionsAsync(role.Id, serverId, reporter, cancellationToken);

            if (permissions is not null)
                result.Add(new ServerPermissionsListEntry<ServerPermissions>(permissions, role));
        }

        return result;
    }

    public async Task<IReadOnlyList<ServerPermissionsListEntry<AnalyticsServerPermissions>>> TryGetServerPermissionsListAsync(UserId userId, AnalyticsServerId serverId, IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var errors = new LastErrorContainer();
        using ISearchAllRolesForUserReporter searchReporter = ReportersFactory.CreateSearchAllRolesForUserReporter(userId, errors, LogLevel.Warning);

        IReadOnlyList<RoleIdentity>? roles = await RoleHelper.TryGetAllRolesForUserAsync(RolesRepository, userId, searchReporter, cancellationToken);

        if (roles == null || errors.HasErrors)
            return [];

        return await TryGetServerPermissionsListAsync(roles, serverId, reporter, cancellationToken);
    }

    /// <summary>
    /// Same as the video-server list, except that AnalyticsServerPermissions is a value type, so
    /// the non-null result is unwrapped with Value before it is stored.
    /// </summary>
    private async Task<IReadOnlyList<ServerPermissionsListEntry<AnalyticsServerPermissions>>> TryGetServerPermissionsListAsync(IEnumerable<RoleIdentity> roles, AnalyticsServerId serverId, IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var result = new List<ServerPermissionsListEntry<AnalyticsServerPermissions>>();

        foreach (RoleIdentity role in roles.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            AnalyticsServerPermissions? permissions = await RolesRepository.TryGetServerPermissionsAsync(role.Id, serverId, reporter, cancellationToken);

            if (permissions is not null)
                result.Add(new ServerPermissionsListEntry<AnalyticsServerPermissions>(permissions.Value, role));
        }

        return result;
    }

    /// <summary>
    /// Allowed when a composition exists and is not AnalyticsServerPermissions.None; both a missing
    /// composition and None give false.
    /// </summary>
    public async Task<bool> IsServerAllowedAsync(UserId userId, AnalyticsServerId serverId, IServerPermissionsCompositionReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
        => await TryGetServerPermissionsCompositionAsync(userId, serverId, reporter, cancellationToken) is not null and not AnalyticsServerPermissions.None;

    public async Task<bool> IsServerAllowedAsync(IReadOnlyList<RoleId> roleIds, AnalyticsServerId serverId, IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
        => await TryGetServerPermissionsCompositionAsync(roleIds, serverId, reporter, cancellationToken) is not null and not AnalyticsServerPermissions.None;

    /// <summary>
    /// Uses the operation-level wrapper rather than the composition wrapper, because the analytics
    /// user composition takes an operation reporter.
    /// </summary>
    public async Task<IReadOnlyList<AnalyticsServerId>> FilterAllowedServersAsync(UserId userId, IReadOnlyList<AnalyticsServerId> serversIds, IServersPermissionsCompositionReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var result = new List<AnalyticsServerId>(serversIds.Count);

        foreach (AnalyticsServerId serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var reporterWrapper = new ServerPermissionsOperationReporterWrapper<AnalyticsServerId>(serverId, reporter);

            if (await TryGetServerPermissionsCompositionAsync(userId, serverId, reporterWrapper, cancellationToken) is not null and not AnalyticsServerPermissions.None)
                result.Add(serverId);
        }

        return result;
    }

    public async Task<IReadOnlyList<AnalyticsServerId>> FilterAllowedServersAsync(IReadOnlyList<RoleId> roleIds, IReadOnlyList<AnalyticsServerId> serversIds, IServersPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var result = new List<AnalyticsServerId>(serversIds.Count);

        foreach (AnalyticsServerId serverId in serversIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            var reporterWrapper = new ServerPermissionsOperationReporterWrapper<AnalyticsServerId>(serverId, reporter);

            if (await TryGetServerPermissionsCompositionAsync(roleIds, serverId, reporterWrapper, cancellationToken) is not null and not AnalyticsServerPermissions.None)
                result.Add(serverId);
        }

        return result;
    }

    /// <summary>
    /// Unlike the video-server overload, role-search errors are caught in a local container and
    /// turn the result into null, and no license channel trimming is applied.
    /// </summary>
    public async Task<AnalyticsServerPermissions?> TryGetServerPermissionsCompositionAsync(UserId userId, AnalyticsServerId serverId, IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        var errors = new LastErrorContainer();
        using ISearchAllRolesForUserReporter searchReporter = ReportersFactory.CreateSearchAllRolesForUserReporter(userId, errors, LogLevel.Warning);

        IReadOnlyList<RoleIdentity>? roles = await RoleHelper.TryGetAllRolesForUserAsync(RolesRepository, userId, searchReporter, cancellationToken);

        if (roles == null || errors.HasErrors)
            return null;

        return await TryGetServerPermissionsCompositionAsync(roles.Select(r => r.Id).ToList(), serverId, reporter, cancellationToken);
    }

    /// <summary>
    /// Same folding as the video-server version. The first non-null value is kept, later ones are
    /// composed in through Value, and null is returned when no role has permissions.
    /// </summary>
    private async Task<AnalyticsServerPermissions?> TryGetServerPermissionsCompositionAsync(IReadOnlyList<RoleId> roleIds, AnalyticsServerId serverId, IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        AnalyticsServerPermissions? result = null;

        foreach (RoleId roleId in roleIds.TakeWhile(_ => !cancellationToken.IsCancellationRequested))
        {
            AnalyticsServerPermissions? permissions = await RolesRepository.TryGetServerPermissionsAsync(roleId, serverId, reporter, cancellationToken);

            if (permissions is not null)
                result = result is null ? permissions : result.Value.Compose(permissions.Value);
        }

        return result;
    }

    /// <summary>
    /// Keeps only the first licenseApprovedChannelsCount channels usable. When the list already
    /// fits, including when the counts are equal, the same instance is returned. Otherwise a copy
    /// is made whose channels at or past the limit are replaced by the element type's default
    /// value, so the list keeps its length and each channel's position. For example, 5 channels
    /// with a count of 3 keep indices 0 to 2 and set indices 3 and 4 to default.
    /// </summary>
    internal static ServerPermissions FilterChannelsPermissions(ServerPermissions permissions, uint licenseApprovedChannelsCount)
    {
        if (permissions.Channels.Count <= licenseApprovedChannelsCount)
            return permissions;

        return permissions with
        {
            Channels = permissions.Channels.Select((channel, index) => index >= licenseApprovedChannelsCount ? default : channel).ToList()
        };
    }
}
