/*
 * Records that describe users and user groups: a user with its properties, a group, the contents
 * of one group level, and the entities and tree items returned by a name search.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public sealed record UserDescription(UserIdentity UserIdentity, SubjectProperties Properties);

public sealed record UserGroupDescription(UserGroupId Id, string Name);

public sealed record UserGroupProperties(string GroupName);

/// <summary>
/// Содержимое группы пользователей (Group == null — корень)
/// </summary>
public sealed record UserTreeNode(UserGroupDescription? Group, IReadOnlyList<UserDescription> Users, IReadOnlyList<UserGroupDescription> Groups)
{
    /// <summary>
    /// A shared empty node with no group, no users and no subgroups; every caller gets the same
    /// instance.
    /// </summary>
    public static UserTreeNode Empty { get; } = new(null, [], []);
}

/// <summary>
/// Пользователь или группа в дереве поиска
/// </summary>
public abstract record Entity(string DistinguishedName);

public sealed record User(UserIdentity UserIdentity, string ProfileName, string DistinguishedName) : Entity(DistinguishedName);

public sealed record Group(UserGroupId Id, string Name, string ProfileName, string DistinguishedName) : Entity(DistinguishedName);

/// <summary>
/// A leaf may have Children set to null or to an empty sequence, so readers must handle both.
/// </summary>
public sealed record TreeItem<T>(T Item, IEnumerable<TreeItem<T>>? Children);

/// <summary>
/// Has only two values and, unlike RolesRepositoryCapabilities, is not a flags enum.
/// </summary>
public enum UserRepositoryCapabilities
{
    None,
    Full
}
