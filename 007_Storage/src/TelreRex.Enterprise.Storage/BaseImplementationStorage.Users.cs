using Microsoft.EntityFrameworkCore;

using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;

namespace TelreRex.Enterprise.Storage
{
  public abstract partial class BaseImplementationStorage : IStorage,
    IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository,
    IUsersRepository, IRolesRepository,
    IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage,
    IUserActionsRepository, IUserActionsWriter,
    IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter
  {
    public async Task<UserTreeNode?> GetTreeItemAsync(UserGroupId? groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
      await using var readContext = GetContext();

      if (groupId is null)
      {
        var rootUsersDto = await readContext
          .Users
          .Include(r => r.Group)
          .Where(r => r.Group == null)
          .ToListAsync(cancellationToken);

        var rootGroups = await readContext
          .Groups
          .Include(r => r.ParentGroup)
          .Where(r => r.ParentGroup == null)
          .ToListAsync(cancellationToken);

        return new UserTreeNode(
          null,
          rootUsersDto.Select(r => { return r.ToUserDescription(); }).ToArray(),
          rootGroups.Select(r => new UserGroupDescription(new UserGroupId(r.Id), r.Name)).ToArray()
          );
      }

      var tree = await readContext
        .Groups
        .Include(r => r.Users)
        .Include(r => r.Groups)
        .FirstOrDefaultAsync(r => r.Id == groupId.Value.InternalId, cancellationToken);

      if (tree == null)
      {
        reporter.UserGroupNotFound();
        return new UserTreeNode(
          null,
          Array.Empty<UserDescription>(),
          Array.Empty<UserGroupDescription>()
          );
      }
      IReadOnlyCollection<UserDTO> users = tree.Users;
      IReadOnlyCollection<GroupDTO> groups = tree.Groups;
      return new UserTreeNode(
        new UserGroupDescription(
          new UserGroupId(tree.Id),
          tree.Name),
        users.Select(r => { return r.ToUserDescription(); }).ToArray(),
        groups.Select(r => new UserGroupDescription(new UserGroupId(r.Id), r.Name)).ToArray());
    }

    public async Task<UserDescription?> TryGetUserByNameAsync(UserName name, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
      var userDTO = await TryGetUserByNameInternalAsync(name.Name, cancellationToken);
      if (userDTO is null)
      {
        reporter.UserNotFound();
        return null;
      }

      return userDTO.ToUserDescription();
    }
    public async Task<UserDescription?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
      await using var readContext = GetContext();

      var userDTO = await readContext.Users.FirstOrDefaultAsync(r => r.Id == userId.InternalId, cancellationToken);

      if (userDTO is null)
      {
        reporter.UserNotFound();
        return null;
      }

      return userDTO.ToUserDescription();
    }

    async Task<UserDTO?> TryGetUserByNameInternalAsync(string login, CancellationToken cancellationToken)
    {
      await using var readContext = GetContext();
      return await readContext.Users.FirstOrDefaultAsync(r => r.Login == login, cancellationToken);
    }

#if OUT_OF_BUILD // broken (Password/Profile/GroupId members that UserDTO lacks); the copies built are TelreRex/TelreRex.Enterprise.Storage/BaseImplementationStorage.cs TryAddUserAsync and TelreRex.Enterprise.Storage/BaseImplementationStorage.Updates.cs TryUpdateUserAsync
    public async Task<UserDescription?> TryAddUserAsync(UserName name, string password, UserGroupId? groupId, string? profileName, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
      var writeSettings = await GetSettingsWroteWithoutCacheOptimizedAsync(cancellationToken);

      var addingUserDto = await TryGetUserByNameInternalAsync(name.Name, cancellationToken);
      if (addingUserDto is not null)
      {
        reporter.UserAlreadyExist();
        return null;
      }

      addingUserDto = new UserDTO
      {
        Login = name.Name,
        Password = password,
        Profile = profileName,
        GroupId = groupId is not null ? groupId.Value.InternalId : null,
        Roles = new List<RoleDTO>(),
        Id = Guid.Empty
      };

      await using var addContext = GetContext();

      await addContext.AddAsync(addingUserDto, cancellationToken);
      await addContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

      UserName4IdCacheUpdate(addingUserDto.Id, name);

      var resultValue = addingUserDto.ToUserDescription();

      return resultValue;
    }

    public async Task<bool> TryUpdateUserAsync(UserId userId, UserPropertiesUpdateRequest userProperties, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
    {
      await using var updateContext = GetContext();

      var updateUser = await updateContext.Users.FirstOrDefaultAsync(r => r.Id == userId.InternalId, cancellationToken);
      if (updateUser is null)
      {
        reporter.UserNotFound();
        return false;
      }

      GroupDTO? group = null;
      if (userProperties.GroupId is not null)
      {
        group = await updateContext.Groups.FirstOrDefaultAsync(r => r.Id == userProperties.GroupId.Value.InternalId, cancellationToken);
        if (group is null)
        {
          reporter.UserGroupNotFound();
          return false;
        }
      }

      List<RoleDTO> roles = new List<RoleDTO>();

      foreach (var roleId in userProperties.Roles)
      {
        var dbRole = await updateContext.Roles.FirstOrDefaultAsync(r => r.Id == roleId.InternalId, cancellationToken);
        if (dbRole is null)
        {
          reporter.RoleNotFound();
          return false;
        }

        roles.Add(dbRole);
      }

      updateUser.Profile = userProperties.Profile;
      updateUser.Password = userProperties.PasswordHash;
      updateUser.Group = group;
      updateUser.Roles = roles;

      await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

      return true;
    }
#endif

    public async Task<bool> TryDeleteUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
      await using var deleteContext = GetContext();

      var userDto = deleteContext.Users.FirstOrDefault(r => r.Id == userId.InternalId);
      if (userDto is null)
      {
        reporter.UserNotFound();
        return false;
      }

      deleteContext.Users.Remove(userDto);
      await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
      UserRemoved?.Invoke(userDto.ToUserIdentity());
      return true;

    }

#if OUT_OF_BUILD // broken (Password/Profile/Roles members that UserDTO and GroupDTO lack); the copies built are TelreRex/TelreRex.Enterprise.Storage/BaseImplementationStorage.cs TryAuthenticateAsync, TryAddUserGroupAsync and TelreRex.Enterprise.Storage/BaseImplementationStorage.Updates.cs TryUpdateUserGroupAsync
    public async Task<UserIdentity?> TryAuthenticateAsync(UserName login, string password, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
      await using var readContext = GetContext();

      var user = await readContext
        .Users
        .Include(r => r.Group)
        .Include(r => r.Roles)
        .FirstOrDefaultAsync(r => r.Login == login.Name && r.Password == password, cancellationToken);

      if (user is null)
      {
        await Task.Delay(TimeSpan.FromSeconds(3), CancellationToken.None);
        reporter.UserNotFound();
        return null;
      }
      var resultValue = user.ToUserIdentity();
      return resultValue;
    }

    public async Task<UserGroupDescription?> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
      var writeSettings = await GetSettingsWroteWithoutCacheOptimizedAsync(cancellationToken);
      var groupId = new UserGroupId(Guid.NewGuid());

      var foundGroup = writeSettings.UserGroups.Any(r => r.Name == name);
      if (foundGroup)
      {
        reporter.UserGroupAlreadyExist();
        return null;
      }

      await using var addContext = GetContext();

      GroupDTO? dtoParent = null;
      if (parentGroupId is not null)
      {
        dtoParent = await addContext.Groups.FirstOrDefaultAsync(r => r.Id == parentGroupId.Value.InternalId);
        if (dtoParent is null)
        {
          reporter.ParentGroupNotFound();
          return null;
        }
      }

      var userGroup = new GroupDTO
      {
        Name = name,
        Id = Guid.Empty,
        ParentGroup = dtoParent
      };

      await addContext.AddAsync(userGroup, cancellationToken).ConfigureAwait(false);
      await addContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

      groupId = new UserGroupId(userGroup.Id);
      var ugd = new UserGroupDescription(groupId, name);
      return ugd;
    }

    public async Task<bool> TryUpdateUserGroupAsync(UserGroupId groupId, UserGroupProperties properties, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
    {
      await using var updateContext = GetContext();

      var updateEntity = await updateContext.Groups
        .Include(r => r.ParentGroup)
        .FirstOrDefaultAsync(r => r.Id == groupId.InternalId, cancellationToken);

      if (updateEntity is null)
      {
        reporter.UserGroupNotFound();
        return false;
      }

      GroupDTO? dtoParent = null;
      if (properties.ParentGroupId is not null)
      {
        dtoParent = await updateContext.Groups.FirstOrDefaultAsync(r => r.Id == properties.ParentGroupId.Value.InternalId);
        if (dtoParent is null)
        {
          reporter.ParentGroupNotFound();
          return false;
        }

        bool isParent = CheckIsParent(groupId, properties.ParentGroupId.Value, updateContext);
        if (isParent)
        {
          reporter.ParentGroupNotAllowed();
          return false;
        }

      }

      List<RoleDTO> roles = new List<RoleDTO>();
      foreach (var roleId in properties.Roles)
      {
        var dbRole = await updateContext.Roles.FirstOrDefaultAsync(r => r.Id == roleId.InternalId, cancellationToken);
        if (dbRole is null)
        {
          reporter.RoleNotFound();
          return false;
        }

        roles.Add(dbRole);
      }

      updateEntity.ParentGroup = dtoParent;
      updateEntity.Roles = roles;
      updateEntity.Profile = properties.Profile;

      await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
      return true;
    }
#endif
    public async Task<bool> TryDeleteUserGroupAsync(UserGroupId groupId, IDeleteUserGroupReporter reporter, CancellationToken cancellationToken)
    {
      await using var deleteContext = GetContext();

      var findValue = deleteContext
        .Groups
        .Include(r => r.Groups)
        .Include(r => r.Users)
        .FirstOrDefault(r => r.Id == groupId.InternalId);

      if (findValue is null)
      {
        reporter.UserGroupNotFound();
        return false;
      }

      if (findValue.Groups.Count > 0 || findValue.Users.Count > 0)
      {
        reporter.UserGroupContainsChildren();
        return false;
      }

      deleteContext.Groups.Remove(findValue);
      await deleteContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

      return true;
    }

    public Task UpdateCacheAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task CheckRolesStillExist(IReadOnlyList<RoleIdentity> roles, IRolesOperationReporter reporter, CancellationToken cancellationToken) => Task.CompletedTask;
#if OUT_OF_BUILD // broken (UsersTreeHelpers exists nowhere); the copy built is StorageImplementation/BaseImplementation/BaseImplementationStorage.Config.cs GetUsersByNameAsync
    public async Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string? filter, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
    {
      await using var readContext = GetContext();

      var queryableUsers = readContext.Users.Include(r => r.Roles).Include(r => r.Group);
      var queryableGroups = readContext.Groups.Include(r => r.ParentGroup);

      List<UserDTO> users = await queryableUsers.ToListAsync(cancellationToken);
      List<GroupDTO> groups = await queryableGroups.ToListAsync(cancellationToken);

      if (filter == null)
        filter = string.Empty;

      List<Entity> entities = UsersTreeHelpers.BuildEntities(users, groups);

      TreeItem<Entity>? tree = UsersTreeHelpers.BuildAndFilterHierarchy(entities, filter);
      IEnumerable<TreeItem<Entity>> result = tree?.Children ?? Enumerable.Empty<TreeItem<Entity>>();

      return result;
    }
#endif
    public async Task<UserIdentity?> TryGetUserIdentityByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
    {
      await using var readContext = GetContext();

      var user = await readContext
        .Users
        .FirstOrDefaultAsync(r => r.Id == userId.InternalId, cancellationToken);

      if (user is null)
      {
        reporter.UserNotFound();
        return null;
      }

      return user.ToUserIdentity();
    }

    public Task CheckConnectedUserStillExist(IReadOnlyList<UserId> connectedUsers, IUsersOperationReporter reporter, CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task<bool> TryMoveUserToGroupAsync(UserId userId, UserGroupId groupId, IMoveUserToGroupReporter reporter, CancellationToken cancellationToken)
    {
      await using var updateContext = GetContext();

      var updateUser = await updateContext.Users.FirstOrDefaultAsync(r => r.Id == userId.InternalId, cancellationToken);

      if (updateUser is null)
      {
        reporter.UserNotFound();
        return false;
      }

      var group = updateContext.Groups.FirstOrDefault(r => r.Id == groupId.InternalId);
      if (group is null)
      {
        reporter.UserGroupNotFound();
        return false;
      }

      updateUser.Group = group;

      await updateContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
      return true;
    }

    event Action<VideoServerId, VideoServerConfiguration>? IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerAdded { add { VideoServerAdded += value; } remove { VideoServerAdded -= value; } }
    event Action<VideoServerId, VideoServerConfiguration, VideoServerConfiguration>? IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerUpdated { add { VideoServerUpdated += value; } remove { VideoServerUpdated -= value; } }
    event Action<VideoServerId>? IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerRemoved { add { VideoServerRemoved += value; } remove { VideoServerRemoved -= value; } }

    event Action<VideoServerId, VideoServerConfiguration>? VideoServerAdded;
    event Action<VideoServerId, VideoServerConfiguration, VideoServerConfiguration>? VideoServerUpdated;
    event Action<VideoServerId>? VideoServerRemoved;
    RepositoryCapabilities IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.Capabilities => RepositoryCapabilities.All;

    public async Task<IReadOnlyList<VideoServerIdentity>> GetAllAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
    {
      await using var readContext = GetContext();
      var settings = await readContext.ServerConfigurations.AsNoTracking().ToListAsync(cancellationToken);

      return ConvertToServersIdentities(settings, reporter);
    }

#if OUT_OF_BUILD // broken (looks up r.Id == serverId.InternalId; ToConfig, InternalErrors exist nowhere); the copy built is Storage/BaseImplementationStorage.HistoryAndServerConfiguration.cs TryGetServerConfigurationAsync (video)
    public async Task<VideoServerConfiguration?> TryGetServerConfigurationAsync(VideoServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
    {
      await using var readContext = GetContext();
      var settingsDto = await readContext.ServerConfigurations.AsNoTracking().FirstOrDefaultAsync(r => r.Id == serverId.InternalId, cancellationToken);

      if (settingsDto is null)
      {
        reporter.Report(InternalErrors.NotFoundInConfiguration);

        return null;
      }

      return settingsDto.ToConfig();
    }
#endif
  }
}
