/*
 * Maps a video server's internal numeric user ids to UserId values. Lookups go one at a time or as
 * a whole dictionary, which is non-null when the call returns true. OnUserDisconnected is the
 * per-user hook.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IUserIdsMatches
{
    bool TryGet(VideoServerId serverId, uint internalId, IServerOperationReporter<VideoServerId> reporter, out UserId id);

    bool TryGetAllMatches(VideoServerId serverId, IServerOperationReporter<VideoServerId> reporter,
        [NotNullWhen(true)] out IReadOnlyDictionary<uint, UserId> userIdsMatches);

    void OnUserDisconnected(UserId userId);
}
