/*
 * Converts users-config tree nodes from the domain model into SDK list items for the API. One
 * method flattens a node's direct groups and users into a single list with the groups first. The
 * other walks filtered entries, recursing into each group's children, so groups carry their
 * filtered subtree.
 */
using System.Linq;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.UserGroupsApi;
using TelreRex.Enterprise.SDK.API.UsersApi;
using TelreRex.Enterprise.SDK.Core;
using User = TelreRex.Enterprise.SDK.API.UsersApi.User;
using DomainUser = TelreRex.Enterprise.Domain.UsersConfig.User;
using DomainGroup = TelreRex.Enterprise.Domain.UsersConfig.Group;

namespace TelreRex.Enterprise.Api.UsersConfig.Converters;

internal static class UserTreeNodeConverter
{
    internal static IReadOnlyList<UsersTreeItem> ToTreeItems(this UserTreeNode? treeItem)
    {
        // A null node gives an empty list rather than null.
        if (treeItem == null)
            return Array.Empty<UsersTreeItem>();

        var convertedUsers = treeItem.Users.Select(u => new User(u.UserIdentity.Id.InternalId,
            u.UserIdentity.UserName.Name, u.Properties.ProfileName, u.Properties.UseAuthServer));

        var convertedGroups = treeItem.Groups.Select(g => new UsersGroup(g.Id.InternalId, g.Name));

        // Groups come first, so 2 groups and 3 users give 5 items with the groups at indexes 0 and
        // 1.
        return convertedGroups.Concat<UsersTreeItem>(convertedUsers).ToList();
    }

    internal static IReadOnlyList<FilteredUsersTreeItem> ToFilteredTreeItems(
        this IEnumerable<TreeItem<Entity>>? entries)
    {
        var builder = new List<FilteredUsersTreeItem>();

        if (entries == null)
            return builder;

        foreach (var entry in entries)
        {
            // An entry whose item is neither a user nor a group adds nothing.
            if (entry.Item is DomainUser u)
                builder.Add(new FilteredUser(u.UserIdentity.Id.InternalId, u.UserIdentity.UserName.Name,
                    u.ProfileName));

            // Only groups get children, and they are converted by the same method, which turns a
            // null child set into an empty list.
            if (entry.Item is DomainGroup g)
                builder.Add(new FilteredUsersGroup(g.Id.InternalId, g.Name, g.ProfileName,
                    entry.Children.ToFilteredTreeItems()));
        }

        return builder;
    }
}
