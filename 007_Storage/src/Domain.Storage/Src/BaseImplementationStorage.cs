using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Domain.UsersConfig;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UserActions;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage :
    IStorage,
    IVideoServersConfigurationRepository,
    IAnalyticsServersConfigurationRepository, 
    IUsersRepository, 
    IRolesRepository, 
    IChannelsReservingConfigStorage, 
    IChannelsReservingStateStorage, 
    IChannelsReservingHistoryStorage,
    IUserActionsRepository,
    IEventsHandlingConfigStorage,
    IEventsHandlingHistoryStorage
{
    public async Task<bool> TryUpdateRoleRelationsAsync(
        RoleId id, RoleRelations relations, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        DBContext updateContext = GetContext();
        
        RoleGraphEntry? graphEntry;
        
        try
        {
            RoleDTO? roleDto = updateContext.Roles
                .Include(r => r.Users)
                .Include(r => r.ParentRoles)
                .Include(r => r.Roles)
                .FirstOrDefault(r => r.Id == id.InternalId);

            if (roleDto == null)
            {
                reporter.RoleNotFound();
                return false;
            }

            if (relations.ParentRoles != null)
            {
                IEnumerable<Guid> parentRolesIds = relations.ParentRoles.Select(r => r.InternalId);
                roleDto.ParentRoles = await updateContext.Roles
                    .Where(r => parentRolesIds.Contains(r.Id))
                    .ToListAsync(cancellationToken);
            }
            
            if (relations.Users != null)
            {
                IEnumerable<Guid> usersIds = relations.Users.Select(r => r.InternalId);
                roleDto.Users = await updateContext.Users
                    .Where(r => usersIds.Contains(r.Id))
                    .ToListAsync(cancellationToken);
            }

            await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            graphEntry = CreateRoleGraphEntry(roleDto);
        }
        finally
        {
            await updateContext.DisposeAsync();
        }

        RoleRelationsChanged?.Invoke(graphEntry);
        return true;
    }

#if OUT_OF_BUILD // broken (Name/ParentId members the request lacks, RoleDTO.Identity, a 5-argument RolePropertiesChanged); the copy built is Storage/BaseImplementationStorage.RolesAndTriggersUpdates.cs TryUpdateRolePropertiesAsync
    public async Task<bool> TryUpdateRolePropertiesAsync(
        RoleId id, RolePropertiesUpdateRequest properties,
        ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(properties.Name))
        {
            reporter.InvalidRoleName();
            return false;
        }
        
        DBContext updateContext = GetContext();

        (Guid? oldParentId, Guid? newParentId) = (null, null);
        (string oldName, string newName) = (String.Empty, String.Empty);

        try
        {
            RoleDTO? roleDto = await updateContext.Roles
                .Include(r => r.ParentRoles)
                .FirstOrDefaultAsync(r => r.Id == id.InternalId, cancellationToken);

            if (roleDto == null)
            {
                reporter.RoleNotFound();
                return false;
            }

            RoleIdentity? oldParent = roleDto.ParentRoles.FirstOrDefault()?.Identity;
            oldName = roleDto.Name;

            roleDto.Name = properties.Name.Trim();
            roleDto.ParentRoles ??= new List<RoleDTO>();
            roleDto.ParentRoles.Clear();

            if (properties.ParentId.HasValue)
            {
                RoleDTO? parentRole = await updateContext.Roles
                    .FirstOrDefaultAsync(r => r.Id == properties.ParentId.Value.InternalId, cancellationToken);

                roleDto.ParentRoles.Add(parentRole);
            }

            await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            
            await updateContext.Entry(roleDto).ReloadAsync(cancellationToken).ConfigureAwait(false);
            RoleIdentity? newParent = roleDto.ParentRoles.FirstOrDefault()?.Identity;
            newName = roleDto.Name;

            (oldParentId, newParentId) = (oldParent?.Id.InternalId, newParent?.Id.InternalId);
        }
        finally
        {
            await updateContext.DisposeAsync();
        }
        
        RolePropertiesChanged?.Invoke(id, oldName, newName, oldParentId, newParentId);
        return true;
    }
#endif

    public async Task<bool> TryDeleteRoleAsync(RoleId id, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        DBContext deleteContext = GetContext();
        
        RoleIdentity identity;
        
        try
        {
            RoleDTO? roleDto = await deleteContext.Roles
                .FirstOrDefaultAsync(r => r.Id == id.InternalId, cancellationToken);

            if (roleDto == null)
            {
                reporter.RoleNotFound();
                return false;
            }

            deleteContext.Roles.Remove(roleDto);
            await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            
            identity = new RoleIdentity(id, roleDto.Name);
        }
        finally
        {
            await deleteContext.DisposeAsync();
        }
        
        RoleRemoved?.Invoke(identity);
        return true;
    }
    
    public async Task<IReadOnlyList<RoleDescription>> GetRolesAsync(string? filter, IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        DBContext getContext = GetContext();
        
        try
        {
            IQueryable<RoleDTO> query = getContext.Roles
                .AsNoTracking()
                .Include(r => r.ParentRoles);

            if (!string.IsNullOrWhiteSpace(filter))
            {
                query = query.Where(r => r.Name.Contains(filter));
            }
        
            return await query
                .Select(r => r.ToRoleDescription())
                .ToListAsync(cancellationToken);
        }
        finally
        {
            await getContext.DisposeAsync();
        }
    }

    public async Task<RoleDescription?> TryGetRoleAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        DBContext getContext = GetContext();
        
        try
        {
            RoleDTO? roleDto = getContext.Roles
                .AsNoTracking()
                .Include(r => r.ParentRoles)
                .FirstOrDefault(r => r.Id == roleId.InternalId);

            if (roleDto == null)
            {
                reporter.RoleNotFound();
                return null;
            }

            return roleDto.ToRoleDescription();
        }
        finally
        {
            await getContext.DisposeAsync();
        }
    }

    public async Task<IDictionary<RoleId, string>> TryGetRolesNamesAsync(IReadOnlyList<RoleId> rolesIds, IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        List<Guid> ids = rolesIds
            .Select(id => id.InternalId)
            .ToList();
        
        DBContext getContext = GetContext();
        try
        {
            IQueryable<RoleDTO> query = getContext.Roles
                .AsNoTracking()
                .Where(r => ids.Contains(r.Id));

            return query
                .ToDictionary(dto => new RoleId(dto.Id), dto => dto.Name);
        }
        finally
        {
            await getContext.DisposeAsync();
        }
    }

    public async Task<RoleGraphEntry?> TryGetRoleFullInfoAsync(RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        DBContext getContext = GetContext();
        
        try
        {
            RoleDTO? roleDto = getContext.Roles
                .AsNoTracking()
                .Include(r => r.ParentRoles)
                .Include(r => r.Roles)
                .Include(r => r.Users)
                .FirstOrDefault(r => r.Id == roleId.InternalId);

            if (roleDto == null)
            {
                reporter.RoleNotFound();
                return null;
            }

            return CreateRoleGraphEntry(roleDto);
        }
        finally
        {
            await getContext.DisposeAsync();
        }
    }
    
    private static RoleGraphEntry CreateRoleGraphEntry(RoleDTO roleDto)
    {
        return new RoleGraphEntry(
            roleDto.ToRoleDescription(),
            roleDto.Users.Select(r => new UserIdentity(
                Id: new UserId(r.Id),
                UserName: new UserName(string.Empty, r.Login))
                ).ToArray(),
            roleDto.Roles.Select(r => new RoleIdentity(
                Id: new RoleId(r.Id),
                RoleName: r.Name)
                ).ToArray()
            );
    }

    public async Task<IReadOnlyList<RoleDescription>?> TryGetDirectRolesForUserAsync(
        UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        DBContext getContext = GetContext();
        
        try
        {
            UserDTO? userDto = getContext.Users
                .AsNoTracking()
                .Include(user => user.Roles)
                    .ThenInclude(role => role.ParentRoles)
                .FirstOrDefault(user => user.Id == userId.InternalId);

            if (userDto == null)
            {
                reporter.UserNotFound();
                return null;
            }

            return userDto.Roles
                .Select(r => r.ToRoleDescription())
                .ToArray();
        }
        finally
        {
            await getContext.DisposeAsync();
        }
    }
    
    public async Task<IReadOnlyList<VideoServerId>?> TryGetVideoServersAsync(
       RoleId roleId, IRoleOperationReporter reporter, CancellationToken cancellationToken)
    {
        DBContext getContext = GetContext();
        
        try
        {
            RoleDTO? roleDto = getContext.Roles
                .AsNoTracking()
                .Include(r => r.ServerPermissions)
                .FirstOrDefault(r => r.Id == roleId.InternalId);

            if (roleDto == null)
            {
                reporter.RoleNotFound();
                return null;
            }

            return roleDto
                .ServerPermissions
                .Select(r =>
                {
                    if (!VideoServerId.TryCreate(r.InternalId, out VideoServerId? id))
                    {
                        return null;
                    }
                    return id;
                })
                .Where(item => item != null)
                .Cast<VideoServerId>()
                .ToArray();
        }
        finally
        {
            await getContext.DisposeAsync();
        }
    }

    public async Task<ServerPermissions?> TryGetServerPermissionsAsync(RoleId roleId, VideoServerId serverId, IServerPermissionsOperationReporter<VideoServerId> reporter, CancellationToken cancellationToken)
    {
        DBContext getContext = GetContext();
        
        try
        {
            RoleDTO? roleDto = getContext.Roles
                .AsNoTracking()
                .Include(r => r.ServerPermissions)
                .ThenInclude(r => r.ChannelPermissions.OrderBy(c => c.OrderNumber))
                .FirstOrDefault(r => r.Id == roleId.InternalId);

            if (roleDto == null)
            {
                reporter.RoleNotFound(roleId);
                return null;
            }

            ServerPermissionDTO? serverPermissionDto = roleDto
                .ServerPermissions
                .FirstOrDefault(r => r.InternalId == serverId.ToString());
            if (serverPermissionDto == null)
            {
                reporter.ServerNotFound();
                return null;
            }

            return serverPermissionDto.ToServerPermissions();
        }
        finally
        {
            await getContext.DisposeAsync();
        }
    }
}
