/*
 * Contract for users and user groups: browsing the group tree, finding users by name or id,
 * creating, changing, moving and deleting users and groups, and checking a login with a password.
 * Every call takes a reporter for failure reasons, and the Try methods return null or false on
 * failure. The events announce removed users and changed properties or local restrictions.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Репозиторий пользователей и групп пользователей
/// </summary>
public interface IUsersRepository
{
    event Action<UserIdentity> UserRemoved;
    event Action<UserDescription> UserPropertiesChanged;
    event Action<UserLocalSecurity> UserLocalSecurityChanged;

    UserRepositoryCapabilities Capabilities { get; }

    Task<UserTreeNode> GetTreeItemAsync(UserGroupId? groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken);
    Task<UserDescription?> TryGetUserByNameAsync(UserName login, IUserOperationReporter reporter, CancellationToken cancellationToken);
    Task<UserDescription?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken);
    Task<UserIdentity?> TryGetUserIdentityByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken);
    Task<UserDescription?> TryAddUserAsync(UserName name, string password, UserGroupId? groupId, string? profileName,
        ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// A null field in the request is left unchanged; SubjectPropertiesHelper.With applies the
    /// nested properties the same way.
    /// </summary>
    Task<bool> TryUpdateUserAsync(UserId userId, UserPropertiesUpdateRequest userProperties, ICreateOrUpdateUserReporter reporter,
        CancellationToken cancellationToken);
    Task<bool> TryDeleteUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken);
    Task<UserIdentity?> TryAuthenticateAsync(UserName login, string password, IUserOperationReporter reporter, CancellationToken cancellationToken);
    Task<UserGroupDescription?> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId, ICreateOrUpdateUserGroupReporter reporter,
        CancellationToken cancellationToken);
    Task<bool> TryUpdateUserGroupAsync(UserGroupId groupId, UserGroupProperties properties, ICreateOrUpdateUserGroupReporter reporter,
        CancellationToken cancellationToken);
    Task<bool> TryDeleteUserGroupAsync(UserGroupId groupId, IDeleteUserGroupReporter reporter, CancellationToken cancellationToken);
    Task UpdateCacheAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Returns matches as a tree of Entity items, either User or Group, where each TreeItem carries
    /// its children or null.
    /// </summary>
    Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, IUserGroupOperationReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// IUsersOperationReporter can name a missing user by id, and UserOperationReporterWrapper
    /// adapts a single-user reporter to it.
    /// </summary>
    Task CheckConnectedUserStillExist(IReadOnlyList<UserId> connectedUsers, IUsersOperationReporter reporter, CancellationToken cancellationToken);
    /// <summary>
    /// The reporter combines the user and group reporters, so either a missing user or a missing
    /// group can be reported.
    /// </summary>
    Task<bool> TryMoveUserToGroupAsync(UserId userId, UserGroupId groupId, IMoveUserToGroupReporter reporter, CancellationToken cancellationToken);
}
