/*
 * Breadth-first walks over the role graph held by an IRolesRepository. An upward search starts
 * from a user's direct roles and follows each role's MemberOf list, fetching each parent with
 * TryGetRoleAsync. A downward search starts from one role and follows Members through
 * TryGetRoleFullInfoAsync, gathering users along the way. A set of visited role ids stops any role
 * from being fetched twice, so cycles end. Each per-role lookup wraps the caller's reporter in
 * RoleOperationReporterWrapper so that a missing role is reported with its id; a role that cannot
 * be fetched is skipped rather than ending the walk.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Обход графа ролей в ширину: роли пользователя (прямые и те, в которые они входят) и пользователи роли (её и входящих в неё ролей)
/// </summary>
public static class RoleHelper
{
    /// <summary>
    /// FoundedRole is null when no role matched. RolesBreadthFirstSearch also returns this null
    /// form when the user's direct roles could not be read.
    /// </summary>
    public sealed record SearchResult(RoleDescription? FoundedRole);

    /// <returns>All the user's roles, or null on an error (reported)</returns>
    public static async Task<IReadOnlyList<RoleIdentity>?> TryGetAllRolesForUserAsync(IRolesRepository repository, UserId userId,
        ISearchAllRolesForUserReporter reporter, CancellationToken cancellationToken)
    {
        var roles = new List<RoleIdentity>();
        // The callback records each visited role and always returns false, so the search never
        // stops early and walks every reachable role.
        var result = await TrySearchAsync(repository, userId, role =>
        {
            roles.Add(role.Identity);
            return false;
        }, reporter, cancellationToken);
        // A null result means the direct roles could not be read. Otherwise the list holds the
        // direct roles and the roles above them, nearest first. On cancellation, it holds the
        // roles gathered up to that point.
        return result is null ? null : roles;
    }

    /// <returns>The first of the user's roles that matches, nearest first</returns>
    public static async Task<SearchResult> RolesBreadthFirstSearch(IRolesRepository repository, UserId userId,
        Func<RoleDescription, bool> match, ISearchAllRolesForUserReporter reporter, CancellationToken cancellationToken)
        => await TrySearchAsync(repository, userId, match, reporter, cancellationToken) ?? new SearchResult(null);

    /// <returns>The local security of the roles together (see <see cref="SubjectPropertiesHelper.Compose"/>); no restriction for no role</returns>
    public static async Task<SubjectLocalSecurity> GetComposedLocalSecurityOrDefaultAsync(IRolesRepository repository, IEnumerable<RoleId> roleIds,
        IRolesOperationReporter reporter, CancellationToken cancellationToken)
    {
        // Starts with no restriction, so an empty roleIds gives all false. Compose then ORs in
        // each role: for example, one role forbidding snapshots and another forbidding reports
        // yields both forbidden.
        var result = new SubjectLocalSecurity(false, false, false, false, false);
        foreach (var roleId in roleIds)
            if (await repository.TryGetRoleAsync(roleId, new RoleOperationReporterWrapper(roleId, reporter), cancellationToken) is { } role)
                result = SubjectPropertiesHelper.Compose(result, role.Properties.LocalSecurity);

        return result;
    }

    public static async Task<IReadOnlyList<UserIdentity>> GetAllUsersForRoleAsync(IRolesRepository repository, RoleId roleId,
        ISearchAllUsersForRoleReporter reporter, CancellationToken cancellationToken)
    {
        var users = new HashSet<UserIdentity>();
        // The start role is marked visited before the loop, so a member chain that leads back to
        // it is not fetched again.
        var visited = new HashSet<RoleId> { roleId };
        var queue = new Queue<RoleId>(visited);
        // Cancellation ends the walk between fetches and returns the users found so far.
        while (queue.TryDequeue(out var id) && !cancellationToken.IsCancellationRequested)
        {
            // A role whose full info is missing is skipped, and roles already queued are still
            // walked.
            if (await repository.TryGetRoleFullInfoAsync(id, new RoleOperationReporterWrapper(id, reporter), cancellationToken) is not { } entry)
                continue;

            // The set drops a user reached through several roles; UserIdentity is a record, so
            // equality is by id and name.
            users.UnionWith(entry.Users);
            // visited.Add returns true only the first time an id is seen, so the Where both
            // filters members and marks them visited.
            foreach (var member in entry.Members.Where(member => visited.Add(member.Id)))
                queue.Enqueue(member.Id);
        }

        return users.ToList();
    }

    private static async Task<SearchResult?> TrySearchAsync(IRolesRepository repository, UserId userId,
        Func<RoleDescription, bool> match, ISearchAllRolesForUserReporter reporter, CancellationToken cancellationToken)
    {
        // Failing to read the direct roles is the only case that returns null.
        if (await repository.TryGetDirectRolesForUserAsync(userId, reporter, cancellationToken) is not { } directRoles)
            return null;

        var queue = new Queue<RoleDescription>(directRoles);
        // Direct role ids are marked visited up front, so they are not fetched again when another
        // role lists them as a parent.
        var visited = directRoles.Select(role => role.Identity.Id).ToHashSet();
        while (queue.TryDequeue(out var role) && !cancellationToken.IsCancellationRequested)
        {
            // Roles are tested in dequeue order: every direct role comes before any parent, so the
            // first match is one of the nearest.
            if (match(role))
                return new SearchResult(role);

            // A parent is marked visited even if fetching it fails, so it is not retried through
            // another path.
            foreach (var parent in role.MemberOf.Where(parent => visited.Add(parent.Id)))
                if (await repository.TryGetRoleAsync(parent.Id, new RoleOperationReporterWrapper(parent.Id, reporter), cancellationToken) is { } found)
                    queue.Enqueue(found);
        }

        // Reached when the queue empties without a match, or when cancellation stops the loop.
        return new SearchResult(null);
    }
}
