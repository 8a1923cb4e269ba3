using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.Core;

namespace TelreRex.Enterprise.SDK.API.UserGroupsApi;

public sealed record AddUserGroupRequest(string GroupName, UserGroupId? ParentGroupId);

public sealed record UpdateUserGroupRequest(string GroupName);

/// <summary>
/// A users group in the users tree.
/// </summary>
public sealed record UsersGroup(Guid Id, string Name) : UsersTreeItem;

/// <summary>
/// A users group found by a filter, with the items found in it.
/// </summary>
public sealed record FilteredUsersGroup(Guid Id, string Name, string? ProfileName, IReadOnlyList<FilteredUsersTreeItem> Children)
    : FilteredUsersTreeItem;
