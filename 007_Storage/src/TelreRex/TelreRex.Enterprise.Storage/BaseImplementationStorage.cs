using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UserActions;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Domain.EventsHandling;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage, IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository, IUsersRepository, IRolesRepository, IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage, IUserActionsRepository, IUserActionsWriter, IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter
{
#if OUT_OF_BUILD // alien (ServerConfigurationDTO(cfg), context.VideoServersConfigurations exist nowhere); the copies built of TryAddServerConfigurationAsync are TelreRexEnterprise2018/Storage/BaseImplementationStorage.cs (video) and Storage/BaseImplementationStorage.cs (analytics)
    public async Task<bool> AddConfigurationAsync(IAddConfigurationReporter reporter, VideoServerConfiguration cfg, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        var entry = await context.VideoServersConfigurations.AddAsync(new ServerConfigurationDTO(cfg), cancellationToken);
        return await SaveChangesAnd(CheckUniqueViolation, context, () => { reporter.SetNewId(entry.Entity.Id); }, cancellationToken);
    }

    public async Task<bool> AddConfigurationAsync(IAddConfigurationReporter reporter, AnalyticsServerConfiguration cfg, CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        var entry = await context.AnalyticsServersConfigurations.AddAsync(new AnalyticsServerConfigurationDTO(cfg), cancellationToken);
        return await SaveChangesAnd(CheckUniqueViolation, context, () => { reporter.SetNewId(entry.Entity.Id); }, cancellationToken);
    }
#endif

    public async Task<UserDescription?> TryAddUserAsync(UserName name, string password, UserGroupId? groupId, string? profileName, ICreateOrUpdateUserReporter reporter,
                                                      CancellationToken cancellationToken)
    {
        if(!GuardantService.TryCalcPasswordHash(password, reporter, out var hash))
        {
            return null;
        }

        var dto = new UserDTO(name.Name, hash.ToBase64(), hash.EncryptMethod, profileName);
        await using var context = GetContext();
        if(groupId != null)
        {
            var parent = context.Groups.FirstOrDefault(r => r.Id == groupId.Value.InternalId);
            if(parent == null)
            {
                reporter.UserGroupNotFound();
                return null;
            }
            else
            {
                dto.Group = parent;
            }
        }
        await context.Users.AddAsync(dto, cancellationToken);


        var result = await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.UserWithTheSameNameAlreadyExist(name), cancellationToken);

        return !result ? null : dto.ToUserDescription();
    }

    public async Task<UserGroupDescription?> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
        var dto = new GroupDTO(name);
        await using var context = GetContext();
        if(parentGroupId != null)
        {
            var parent = context.Groups.FirstOrDefault(r => r.Id == parentGroupId.Value.InternalId);
            if(parent == null)
            {
                reporter.UserGroupNotFound();
                return null;
            }
            parent.Groups.Add(dto);
        }
        await context.Groups.AddAsync(dto, cancellationToken);
        var result = await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.UserGroupWithTheSameNameAlreadyExist(name), cancellationToken);

        return !result ? null : new UserGroupDescription(new UserGroupId(dto.Id), dto.Name);
    }

    public async Task<UserIdentity?> TryAuthenticateAsync(UserName login, string password, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
        var user = await TryGetUserByNameInternalAsync(login.Name, cancellationToken);
        if(user == null)
        {
            reporter.UserNotFound();
            return null;
        }

        var result = GuardantService.TryVerifyPassword(password, Hash.CreateFromBase64(user.PasswordHash, user.EncryptMethod), reporter, out var ok);
        return result && ok ? user.ToUserIdentity() : null;
    }

    public async Task<RoleIdentity?> TryAddRoleAsync(string name, ICreateOrUpdateRoleReporter reporter, CancellationToken cancellationToken)
    {
        var dto = new RoleDTO(name);
        await using var context = GetContext();
        await context.Roles.AddAsync(dto, cancellationToken);
        var result = await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.RoleWithTheSameNameAlreadyExist(name), cancellationToken);

        return !result ? null : new RoleIdentity(new RoleId(dto.Id), dto.Name);
    }
}
