using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Обход графа ролей
/// </summary>
public static partial class RoleHelper
{
    /// <summary>
    /// Все пользователи роли и входящих в нее ролей (на любой глубине); роль не найдена - reporter.IsSuccess false
    /// </summary>
    public static async Task<IReadOnlyList<UserIdentity>> GetAllUsersForRoleAsync(IRolesRepository repository, RoleId roleId,
        ISearchAllUsersForRoleReporter reporter, CancellationToken cancellationToken)
    {
        var users = new Dictionary<UserId, UserIdentity>();
        var visited = new HashSet<RoleId> { roleId };
        var queue = new Queue<RoleId>(visited);
        while (queue.TryDequeue(out var id))
        {
            var role = await repository.TryGetRoleFullInfoAsync(id, new RoleOperationReporterWrapper(id, reporter), cancellationToken);
            if (role == null)
                continue;

            foreach (var user in role.Users)
                users.TryAdd(user.Id, user);
            foreach (var member in role.Members.Where(m => visited.Add(m.Id)))
                queue.Enqueue(member.Id);
        }

        return users.Values.ToList();
    }
}
