/*
 * Adds reading and housekeeping to the user-actions writer. GetAllAsync takes a delegate that
 * configures a filter builder, and UpdateSettings takes an archive depth. RemoveOutdated works
 * relative to a caller-supplied current time, while RemoveByServer targets the entries of one
 * server.
 */
using TelreRex.Enterprise.Domain.Reporters;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UserActions;

public interface IUserActionsRepository : IUserActionsWriter
{
    Task<IReadOnlyList<UserAction>> GetAllAsync(Action<IUserActionsFilterBuilder> tryBuildFilter, IQueryBuilderReporter reporter, CancellationToken cancellationToken);

    void UpdateSettings(TimeSpan archiveDepth);
    Task RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken);
    Task RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken);
}
