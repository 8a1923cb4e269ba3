/*
 * Fluent builder for user-action queries; each Filter and Include method returns an
 * IUserActionsFilterBuilder, so calls chain. Filter methods narrow results by server, user,
 * address, or start and end time. Include methods choose action kinds, most of them scoped to one
 * server and some also to channels or a time range. Login fails, logins and logouts need no
 * arguments.
 */
using System;
using System.Collections.Generic;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UserActions;

public interface IUserActionsFilterBuilder
{
    /// <summary>
    /// Takes a delegate that is handed an IQueryBuilderReporter, rather than an error value.
    /// </summary>
    void Abort(Action<IQueryBuilderReporter> reportError);

    IUserActionsFilterBuilder FilterByServer(VideoServerId serverId);
    IUserActionsFilterBuilder FilterByUser(string userName);
    IUserActionsFilterBuilder FilterByUser(UserId userId);
    IUserActionsFilterBuilder FilterByAddress(string userAddress);
    IUserActionsFilterBuilder FilterByStart(DateTime start);
    IUserActionsFilterBuilder FilterByEnd(DateTime end);
    
    IUserActionsFilterBuilder IncludeLoginFails();
    IUserActionsFilterBuilder IncludeLogins();
    IUserActionsFilterBuilder IncludeLogouts();
    IUserActionsFilterBuilder IncludeRealtimeWatching(VideoServerId serverId, IReadOnlyList<uint> channels);
    IUserActionsFilterBuilder IncludeArchiveWatching(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range);
    /// <summary>
    /// The state is a nullable bool, so a caller may give no state at all.
    /// </summary>
    IUserActionsFilterBuilder IncludePinsSwitching(VideoServerId serverId, uint channelId, uint pinId, bool? state);
    IUserActionsFilterBuilder IncludeExports(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range);
    IUserActionsFilterBuilder IncludePtz(VideoServerId serverId, IReadOnlyList<uint> channels);
    IUserActionsFilterBuilder IncludeEventsRaising(VideoServerId serverId, int eventId);
    IUserActionsFilterBuilder IncludeLogsRequests(VideoServerId serverId, TimeRange range);
    IUserActionsFilterBuilder IncludeSnapshoots(VideoServerId serverId, IReadOnlyList<uint> channels, TimeRange range);
}
