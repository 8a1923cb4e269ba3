/*
 * Caches user tree nodes by group id and users by id. Storing a node also stores each of its
 * users, so users loaded through the tree can be found by id or name. Lookup by name scans all
 * cached users. A property update clears every node and replaces that one user, and Reset clears
 * both dictionaries.
 */
using System.Collections.Concurrent;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.AdRepository.Cache;

/// <summary>
/// Узлы дерева пользователей (корень — пустой идентификатор) и пользователи
/// </summary>
public sealed class UsersCache : CacheBase
{
    private readonly ConcurrentDictionary<UserGroupId, UserTreeNode> _treeItems = new();
    private readonly ConcurrentDictionary<UserId, UserDescription> _users = new();

    public UsersCache(TimeSpan refreshPeriod) : base(refreshPeriod)
    {
    }

    /// <summary>
    /// A null group id maps to the default key, which is the key Set uses for a node without a
    /// group, so passing null finds the root node.
    /// </summary>
    public bool TryGetTreeItem(UserGroupId? groupId, out UserTreeNode treeItem) => _treeItems.TryGetValue(groupId ?? default, out treeItem);

    public void Set(UserTreeNode treeItem)
    {
        _treeItems[treeItem.Group?.Id ?? default] = treeItem;
        foreach (var user in treeItem.Users)
            Set(user);
    }

    public bool TryGetUserById(UserId userId, out UserDescription user) => _users.TryGetValue(userId, out user);

    public bool TryGetUserByName(UserName userName, out UserDescription user)
    {
        // This is a linear scan that returns the first match found in dictionary enumeration
        // order. If several users match, which one is returned is not fixed.
        user = _users.Values.FirstOrDefault(u => u.UserIdentity.UserName.IsApproximatelyEqual(userName));
        return user != null;
    }

    public void Set(UserDescription user) => _users[user.UserIdentity.Id] = user;

    public bool TryUpdateUserProperties(UserId userId, UserPropertiesUpdateRequest request, out UserDescription user)
    {
        // Nodes are cleared even when the user is not cached and false is returned.
        _treeItems.Clear(); // узлы хранят прежние свойства
        if (!_users.TryGetValue(userId, out user))
            return false;

        user = _users[userId] = user with { Properties = SubjectPropertiesHelper.With(user.Properties, request.Properties) };
        return true;
    }

    public override void Reset()
    {
        _treeItems.Clear();
        _users.Clear();
    }
}
