/*
 * Searches users by login and arranges them into a tree of groups and users, and purges
 * event-handling history rows by server or by age. Each method opens its own context from
 * GetContext and disposes it when it returns.
 */
using TelreRex.Enterprise.Domain.UsersConfig;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.EventsHandling;
using System.Linq.Expressions;
using NodaTime;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage
{
	#region UsersConfiguration

	public async Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string? filter, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
	{
		await using DBContext context = GetContext();

		// Loading all groups into the same context lets EF Core fill each user's Group and
		// ParentGroup navigations without an explicit Include.
		List<GroupDTO> groups = await context.Groups.ToListAsync(cancellationToken);
		List<TreeItem<Entity>> selection = new List<TreeItem<Entity>>();

		// The filter is wrapped in % wildcards for a case-insensitive substring match; a null
		// filter formats to "%%", which matches every login.
		List<UserDTO> users = await context.Users.Where(r => EF.Functions.ILike(r.Login, string.Format("%{0}%", filter))).ToListAsync(cancellationToken);

		if (!users.Any()) return selection;

		//	Пользователи без группы
		UserDTO[] usersWithOutGroup = users.Where(r => r.Group == null).ToArray();
		if (usersWithOutGroup.Any()) selection.AddRange(usersWithOutGroup.Select(ToTreeItem));

		var usersWithGroup = users.Where(r => r.Group != null).GroupBy(r => r.Group).ToArray();
		if (!usersWithGroup.Any()) return selection;

		foreach (var userGroup in usersWithGroup)
		{
			if (userGroup.Key == null) continue;
			// Top-level groups become a new Group entity with empty extra fields and their users
			// as children; nested groups go through the ToTreeItem overload instead.
			if (userGroup.Key.ParentGroup == null)
			{
				selection.Add(new TreeItem<Entity>(new Group(new UserGroupId(userGroup.Key.Id), userGroup.Key.Name, string.Empty, string.Empty), userGroup.Select(ToTreeItem)));
				continue;
			}

			selection.Add(ToTreeItem(userGroup.Key, userGroup.Select(r => r)));
		}

		return selection;
	}

	#endregion

	#region EventsHandlingHistory

	async Task IEventsHandlingHistoryStorage.RemoveByServer(IServerId serverId, IRepositoryReporter reporter, CancellationToken cancellationToken)
	{
		await using DBContext context = GetContext();
		// ExecuteDeleteAsync deletes in one database statement without loading rows; the server id
		// is matched by its string form.
		await context.EventsHandlingHistory
				.Where(dto => dto.ServerId == serverId.ToString())
				.ExecuteDeleteAsync(cancellationToken);
	}

	async Task IEventsHandlingHistoryStorage.RemoveOutdated(DateTime now, IRepositoryReporter reporter, CancellationToken cancellationToken)
	{
		// With an archive depth of 30 days, rows stamped more than 30 days before now are deleted.
		LocalDateTime threshold = LocalDateTime.FromDateTime(now.Subtract(_eventsHandlingArchiveDepth));
		await using DBContext context = GetContext();
		await context.EventsHandlingHistory
				.Where(dto => dto.TimeStamp < threshold)
				.ExecuteDeleteAsync(cancellationToken);
	}

	#endregion
}
