/*
 * Stores role permissions for video servers and analytics servers, and a capped, filterable log of
 * user actions, through Entity Framework Core contexts. Each public method opens its own context
 * from GetContext, loads the role together with the permission collection it needs, and reports a
 * missing role or server through the reporter instead of throwing. The add-or-update methods pass
 * the stored permissions, or null, to a caller's delegate, save its result, and only then raise a
 * change event. Removing a server from all roles first collects the role ids to recalculate, then
 * bulk-deletes the rows. UpdateSettings sets the retention depth that RemoveOutdated later uses to
 * prune user actions.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage: IStorage
{
    #region Servers configuration specific properties

    #region Servers configuration specific methods

    /// <summary>
    /// Creates or replaces one role's permissions for a video server: the caller's delegate turns
    /// the current permissions (or null) into the new ones, which are written to the tracked role
    /// graph, saved, and broadcast through VideoServerPermissionsChanged.
    /// </summary>
    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        Func<IServerPermissions?, ServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();

        // The filtered include loads channels sorted by OrderNumber, so the list that
        // ToServerPermissions reads follows the order in which channels were stored.
        var roleDto = updateContext.Roles
            .Include(r => r.ServerPermissions)
            .ThenInclude(r => r.ChannelPermissions.OrderBy(c => c.OrderNumber))
            .FirstOrDefault(r => r.Id == roleId.InternalId);

        if (roleDto == null)
        {
            reporter.RoleNotFound(roleId);
            return false;
        }

        // Permission rows are matched by the string form of the server id, and the match runs in
        // memory over the role's already loaded collection.
        var serverPermissionDto =
            roleDto.ServerPermissions.FirstOrDefault(r => r.InternalId == serverId.ToString());

        // The delegate receives null when the role has no entry for this server yet; whatever it
        // returns is both what gets stored and what the event carries.
        var permissions = getNewPermissions(serverPermissionDto?.ToServerPermissions());

        if (serverPermissionDto == null)
        {
            // OrderNumber is the channel's position in permissions.Channels, so for three channels
            // the rows get 0, 1 and 2, which the ordered include relies on when reading them back.
            var newServerPermissions = new ServerPermissionDTO(serverId.ToString())
            {
                AccessLevelForEvents = permissions.AccessLevelForEvents.ToServerValue(),
                TxLimit = permissions.TxLimit,
                CanConnectLog = permissions.Log.CanConnect,
                CanPlayArchiveLog = permissions.Log.CanPlayArchive,
                CanConnectServer = permissions.Server.CanConnect,
                CanControlServer = permissions.Server.CanControl,
                CanPlayArchiveServer = permissions.Server.CanPlayArchive,
                CanSetupServer = permissions.Server.CanSetup,
                ChannelPermissions = permissions.Channels.Select(
                    (r, index) => new ChannelPermissionDTO
                    {
                        OrderNumber = index,
                        CanConnectAudio = r.AudioPermissions.CanConnect,
                        CanPlayArchiveAudio = r.AudioPermissions.CanPlayArchive,
                        CanConnectChannel = r.CanConnect,
                        CanControlChannel = r.CanControl,
                        CanPlayArchiveChannel = r.CanPlayArchive,
                        CanSetupChannel = r.CanSetup
                    }).ToList()
            };

            // Adding to the tracked role's collection is enough for SaveChangesAsync to insert the
            // new row and its channel rows.
            roleDto.ServerPermissions.Add(newServerPermissions);
        }
        else
        {
            serverPermissionDto.AccessLevelForEvents = permissions.AccessLevelForEvents.ToServerValue();
            serverPermissionDto.TxLimit = permissions.TxLimit;
            serverPermissionDto.InternalId = serverId.ToString();
            serverPermissionDto.CanConnectLog = permissions.Log.CanConnect;
            serverPermissionDto.CanPlayArchiveLog = permissions.Log.CanPlayArchive;
            serverPermissionDto.CanControlServer = permissions.Server.CanControl;
            serverPermissionDto.CanPlayArchiveServer = permissions.Server.CanPlayArchive;
            serverPermissionDto.CanConnectServer = permissions.Server.CanConnect;
            serverPermissionDto.CanSetupServer = permissions.Server.CanSetup;
            // Clearing before AddRange replaces the whole channel list, renumbering OrderNumber
            // from 0 rather than merging with the old channels.
            serverPermissionDto.ChannelPermissions.Clear();
            serverPermissionDto.ChannelPermissions.AddRange(permissions.Channels.Select(
                (r, index) => new ChannelPermissionDTO
                {
                    OrderNumber = index,
                    CanConnectAudio = r.AudioPermissions.CanConnect,
                    CanPlayArchiveAudio = r.AudioPermissions.CanPlayArchive,
                    CanConnectChannel = r.CanConnect,
                    CanControlChannel = r.CanControl,
                    CanPlayArchiveChannel = r.CanPlayArchive,
                    CanSetupChannel = r.CanSetup
                }));
        }

        // The event is raised only after the save completes, so if SaveChangesAsync throws, no
        // subscriber is notified.
        await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The role name comes from the row loaded above, not from the caller.
        var roleIdentity = new RoleIdentity(roleId, roleDto.Name);
        VideoServerPermissionsChanged?.Invoke(roleIdentity, serverId, permissions);
        return true;
    }

    public async Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(VideoServerId serverId,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        // Deletes every role's permission row for this video server in a single ExecuteDeleteAsync
        // statement, bypassing the change tracker.
        return await RemoveServerForAllRolesAsync(serverId, cancellationToken, (context, id) =>
            context.ServerPermissions.Where(p => p.InternalId == id.ToString())
            .ExecuteDeleteAsync(cancellationToken));
    }
    
    /// <summary>
    /// Removes one role's entry for a video server; it returns false after reporting RoleNotFound
    /// or ServerNotFound, and raises no change event on success.
    /// </summary>
    public async Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, VideoServerId serverId,
        IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();

        var roleDto = deleteContext.Roles
            .Include(r => r.ServerPermissions)
            .FirstOrDefault(r => r.Id == roleId.InternalId);

        if (roleDto == null)
        {
            reporter.RoleNotFound(roleId);
            return false;
        }

        var serverPermissionDto =
            roleDto.ServerPermissions.FirstOrDefault(r => r.InternalId == serverId.ToString());

        if (serverPermissionDto == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        deleteContext.ServerPermissions.Remove(serverPermissionDto);
        await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    #endregion

    #endregion

    #region Analytics servers configuration specific properties

    #region Analytics servers configuration specific methods

    /// <summary>
    /// Read-only, untracked lookup that returns null only when the role is missing, and otherwise
    /// the ids of the analytics servers it has permissions for.
    /// </summary>
    public async Task<IReadOnlyList<AnalyticsServerId>?> TryGetAnalyticsServersAsync(RoleId roleId,
        IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var roleDto = readContext.Roles.AsNoTracking()
            .Include(r => r.AnalyticsServerPermissions)
            .FirstOrDefault(r => r.Id == roleId.InternalId);

        if (roleDto == null)
        {
            reporter.RoleNotFound();
            return null;
        }

        // Rows whose id cannot be parsed are reported and skipped, so the list can be shorter than
        // the role's stored collection.
        return ConvertToServerIds(roleDto.AnalyticsServerPermissions, reporter);
    }

    /// <summary>
    /// Returns the stored permissions object for one analytics server, or null after reporting
    /// either a missing role or a missing server entry.
    /// </summary>
    public async Task<AnalyticsServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();

        var roleDto = await readContext.Roles.AsNoTracking()
            .Include(r => r.AnalyticsServerPermissions)
            .FirstOrDefaultAsync(r => r.Id == roleId.InternalId);

        if (roleDto == null)
        {
            reporter.RoleNotFound(roleId);
            return null;
        }

        var serverPermissionDto =
            roleDto.AnalyticsServerPermissions.FirstOrDefault(r => r.InternalId == serverId.ToString());
        if (serverPermissionDto == null)
        {
            reporter.ServerNotFound();
            return null;
        }

        return serverPermissionDto?.AnalyticsServerPermissions;
    }
    
    /// <summary>
    /// Follows the same flow as the video server overload, but the whole AnalyticsServerPermissions
    /// value is stored as one property instead of being copied field by field.
    /// </summary>
    public async Task<bool> TryAddOrUpdateServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        Func<AnalyticsServerPermissions?, AnalyticsServerPermissions> getNewPermissions,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        await using var updateContext = GetContext();

        var roleDto = updateContext.Roles
            .Include(r => r.AnalyticsServerPermissions)
            .FirstOrDefault(r => r.Id == roleId.InternalId);

        if (roleDto == null)
        {
            reporter.RoleNotFound(roleId);
            return false;
        }

        var serverPermissionDto =
            roleDto.AnalyticsServerPermissions.FirstOrDefault(r => r.InternalId == serverId.ToString());

        var permissions = getNewPermissions(serverPermissionDto?.AnalyticsServerPermissions);

        if (serverPermissionDto == null)
        {
            // Create also receives the role row, so the new entry is built already linked to it
            // before being added to the collection.
            var newServerPermissions = AnalyticsServerPermissionDTO.Create(serverId.ToString(), permissions, roleDto);

            roleDto.AnalyticsServerPermissions.Add(newServerPermissions);
        }
        else
        {
            serverPermissionDto.InternalId = serverId.ToString();
            // Assigning the new value to the tracked entity is what SaveChangesAsync persists for
            // an existing entry.
            serverPermissionDto.AnalyticsServerPermissions = permissions;
        }

        await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var roleIdentity = new RoleIdentity(roleId, roleDto.Name);
        // Raised after saving with the delegate's result; it is not raised when the role is
        // missing.
        AnalyticsServerPermissionsChanged?.Invoke(roleIdentity, serverId, permissions);
        return true;
    }

    public async Task<bool> TryDeleteServerPermissionsAsync(RoleId roleId, AnalyticsServerId serverId,
        IServerPermissionsOperationReporter<AnalyticsServerId> reporter, CancellationToken cancellationToken)
    {
        await using var deleteContext = GetContext();

        var roleDto = deleteContext.Roles
            .Include(r => r.AnalyticsServerPermissions)
            .FirstOrDefault(r => r.Id == roleId.InternalId);

        if (roleDto == null)
        {
            reporter.RoleNotFound(roleId);
            return false;
        }

        var serverPermissionDto =
            roleDto.AnalyticsServerPermissions.FirstOrDefault(r => r.InternalId == serverId.ToString());

        if (serverPermissionDto == null)
        {
            reporter.ServerNotFound();
            return false;
        }

        deleteContext.AnalyticsServerPermissions.Remove(serverPermissionDto);
        await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync(AnalyticsServerId serverId,
        IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        // Same bulk removal as the video server version, applied to the analytics permission
        // table.
        return await RemoveServerForAllRolesAsync(serverId, cancellationToken, (context, id) =>
            context.AnalyticsServerPermissions.Where(p => p.InternalId == id.ToString())
                .ExecuteDeleteAsync(cancellationToken));
    }

    /// <summary>
    /// Turns stored string ids into AnalyticsServerId values: with three rows where one id fails
    /// TryCreate, two ids come back and one DatabaseIntegrityViolated message quotes the failing
    /// id.
    /// </summary>
    private IReadOnlyList<AnalyticsServerId> ConvertToServerIds(IReadOnlyList<AnalyticsServerPermissionDTO> dtos,
        IRepositoryReporter reporter)
    {
        var serverIds = new List<AnalyticsServerId>(dtos.Count);

        foreach (var dto in dtos)
        {
            if (AnalyticsServerId.TryCreate(dto.InternalId, out var serverId))
                serverIds.Add(serverId);
            else
                reporter.DatabaseIntegrityViolated("'" + dto.InternalId + "' isn't AnalyticsServerId");
        }

        return serverIds;
    }

    #endregion

    #endregion

    #region Common methods

    /// <summary>
    /// Shared by both server kinds; deleteAction supplies the table-specific bulk delete against
    /// the same context.
    /// </summary>
    private async Task<IReadOnlyList<RoleId>> RemoveServerForAllRolesAsync<TServerId>(TServerId serverId,
        CancellationToken cancellationToken, Func<DBContext, TServerId, Task<int>> deleteAction)
        where TServerId: IServerId
    {
        await using var updateContext = GetContext();

        IReadOnlyList<RoleId> idsToRecalculate;
        try
        {
            // The roles to recalculate are read before deleteAction runs, so the query sees the
            // permission rows as they were before deletion.
            idsToRecalculate = await GetIdsForRolesHasInheritedPermissionsAsync(updateContext, serverId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            throw;
        }
            
        // ExecuteDeleteAsync runs against the database immediately; the following SaveChangesAsync
        // only persists changes tracked in this context.
        await deleteAction(updateContext, serverId);

        await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Callers get the role ids gathered before the delete, not the count of deleted rows.
        return idsToRecalculate;
    }

    #endregion

    #region User actions config

    /// <summary>
    /// Sets the retention window that RemoveOutdated subtracts from its current time; until this is
    /// called the field keeps its initial value.
    /// </summary>
    void IUserActionsRepository.UpdateSettings(TimeSpan archiveDepth)
    {
        _userActionsArchiveDepth = archiveDepth;
    }

    /// <summary>
    /// The caller's callback adds conditions to an untracked query through the builder, and if any
    /// condition fails the method returns an empty list without querying.
    /// </summary>
    public async Task<IReadOnlyList<UserAction>> GetAllAsync(
        Action<IUserActionsFilterBuilder> tryBuildFilter,
        IQueryBuilderReporter reporter,
        CancellationToken cancellationToken)
    {
        await using var readContext = GetContext();
        var builder = new UserActionsFilterBuilder(readContext.UserActions.AsNoTracking(), reporter);
        
        tryBuildFilter(builder);

        if (builder.HasError)
            return Array.Empty<UserAction>();

        // Sorting ascending by EnterpriseTime and taking 1000 yields the oldest 1000 matching
        // actions, not the newest.
        var favouritesDtos = await builder.Request
            .OrderBy(dto => dto.EnterpriseTime)
            .Take(1000)
            .ToListAsync(cancellationToken);

        // Rows that TryConvert rejects become null and are dropped, so the result can hold fewer
        // items than were read.
        return favouritesDtos.Select(dto => {
                return TryConvert(dto, out var action, reporter) ? action : null;
            })
            .Where(item => item != null)
            .Cast<UserAction>()
            .ToList();
    }

    async Task IUserActionsRepository.RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
        await using var removeContext = GetContext();
        // With now at 10:00 and a one-day depth, the cutoff is 10:00 the previous day; entries
        // strictly earlier are deleted, and one stamped exactly at the cutoff stays.
        var removeBefore = LocalDateTime.FromDateTime(now - _userActionsArchiveDepth);
        
        // The delete runs as one statement straight against the database, so no SaveChangesAsync
        // call is needed.
        await removeContext.UserActions
            .Where(d => d.EnterpriseTime < removeBefore)
            .ExecuteDeleteAsync(cancellationToken);
    }
    
    #endregion
}
