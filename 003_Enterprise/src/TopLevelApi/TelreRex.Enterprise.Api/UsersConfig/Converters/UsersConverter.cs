/*
 * Turns a ConnectedUsersInfo into a list of ConnectedUser entries, pairing each server id with
 * that server's last known title. It loads every video and analytics server configuration once. It
 * then looks up each approved user's identity concurrently and maps each local server user
 * synchronously. Approved users come first in the result, followed by local users. Problems go to
 * the shared errors collector. A missing server list makes the whole result null, while a missing
 * identity only leaves that user's name empty.
 */
namespace TelreRex.Enterprise.Api.UsersConfig.Converters;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Domain.Reporters;
using Domain.Shared;
using Domain.Servers.Config;
using Domain.Servers.Connection;
using Domain.UsersConfig;
using SDK.API.UsersApi;
using SDK.Models.PermissionsApi;
using AnalyticsServerDescription = SDK.API.UsersApi.AnalyticsServerDescription;

    internal static class UsersConverter
    {
        public static async Task<IReadOnlyList<ConnectedUser>?> TryEnrichOnlineUsersAsync(
            this ConnectedUsersInfo connectedUsers,
            IVideoServersConfigurationRepository videoServersRepository,
            IAnalyticsServersConfigurationRepository analyticsServersRepository,
            IUsersRepository usersRepository,
            IErrorsCollector errors,
            IWebApiReportersFactory reportersFactory,
            CancellationToken cancellationToken)
        {
            // Deconstruction takes the approved users first and the local users second.
            var (approvedUsers, localUsers) = connectedUsers;
            
            using var repositoryReporter = reportersFactory.CreateRepositoryReporter(errors);
            var videoServers = await videoServersRepository.GetAllAsync(repositoryReporter, cancellationToken);
            var analyticsServers = await analyticsServersRepository.GetAllAsync(repositoryReporter, cancellationToken);
            // A null from either repository stops the work, and the caller receives null instead
            // of a list without titles.
            if (videoServers is null || analyticsServers is null)
                return null;
            
            async Task<ConnectedUser> EnrichApprovedUserAsync(ApprovedUserInfo info)
            {
                // Each approved user gets its own reporter, keyed by user id and logging at error
                // level, which is disposed when that lookup finishes.
                using var reporter = reportersFactory.CreateUserOperationReporter(info.UserId, errors, LogLevel.Error);
                // A failed or empty lookup still lists the user, with the same id and an empty
                // name.
                var user = await usersRepository.TryGetUserIdentityByIdAsync(info.UserId, reporter, cancellationToken) ??
                                new UserIdentity(info.UserId, UserName.Empty);

                // An id missing from the configuration keeps a null title. Each id is matched by a
                // linear scan, so 3 ids against 50 servers make up to 150 comparisons.
                var videoServersInfo = info.VideoServers.Select(serverId =>
                    new VideoServerDescription(serverId, videoServers.FirstOrDefault(x => x.ServerId == serverId)?.LastKnownTitle)).ToList();
                var analyticsServersInfo = info.AnalyticsServers.Select(serverId =>
                    new AnalyticsServerDescription(serverId, analyticsServers.FirstOrDefault(x => x.ServerId == serverId)?.LastKnownTitle)).ToList();

                return new ConnectedUser(user.Id, user.UserName.Name, videoServersInfo, analyticsServersInfo);
            }
            
            ConnectedUser CreateLocalUser(ServerLocalUserInfo info)
            {
                var videoServersInfo = info.VideoServers.Select(serverId =>
                    new VideoServerDescription(serverId, videoServers.FirstOrDefault(x => x.ServerId == serverId)?.LastKnownTitle)).ToList();

                // Local users carry no user id and no analytics servers.
                return new ConnectedUser(null, info.Name, videoServersInfo, System.Array.Empty<AnalyticsServerDescription>());
            }
            
            // WhenAll runs all lookups at once but keeps the input order, so approved users stay
            // in their original sequence.
            var users = (await System.Threading.Tasks.Task.WhenAll(approvedUsers.Select(EnrichApprovedUserAsync))).ToList();
            var localServerUsers = localUsers.Select(CreateLocalUser).ToList();
            return users.Concat(localServerUsers).ToList();
        }
    }
