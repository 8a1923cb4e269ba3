/*
 * Adds to StorageTests two tests of the user-side repositories. The first builds a two-level group
 * tree with users through IUsersRepository. It then checks authentication, renaming, local
 * security updates with their change event, tree reads, name search, and that a group holding a
 * user cannot be deleted. The second works through IRolesRepository: a role related to a parent
 * role and a user, property updates, permission sets for a video server and an analytics server,
 * and removal. Each step checks both the returned value and the HTTP status left in the shared
 * ErrorsList.
 */
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using Xunit;

namespace Backend.Tests.Storage;

public partial class StorageTests
{
    [Fact]
    public async Task UsersAndUserGroups_AddUpdateRemove()
    {
        var (storage, _) = await CreateAsync();
        IUsersRepository users = storage;
        var errors = new ErrorsList();

        // A null parent puts the group at the root; the second group is nested under the first.
        var group = await users.TryAddUserGroupAsync("Guards", null, Reporters.CreateCreateOrUpdateUserGroupReporter(null, errors), Ct);
        var child = await users.TryAddUserGroupAsync("Night", group!.Id, Reporters.CreateCreateOrUpdateUserGroupReporter(null, errors), Ct);
        // A duplicate root group name gives null and a 409.
        Assert.Null(await users.TryAddUserGroupAsync("Guards", null, Reporters.CreateCreateOrUpdateUserGroupReporter(null, errors), Ct));
        Assert.Equal(409, Status(errors));

        var reporter = Reporters.CreateCreateOrUpdateUserReporter(null, errors = new ErrorsList());
        var user = await users.TryAddUserAsync(new UserName("", "ivan"), "pa$$", group.Id, "profile", reporter, Ct);
        var loner = await users.TryAddUserAsync(new UserName("", "petr"), "pwd", null, null, reporter, Ct);
        Assert.Equal("ivan", user!.UserIdentity.UserName.Name);
        // Authentication returns the same identity as the add. A wrong password gives null without
        // adding an error, as the HasErrors check after it shows.
        Assert.Equal(user.UserIdentity, await users.TryAuthenticateAsync(new UserName("", "ivan"), "pa$$", reporter, Ct));
        Assert.Null(await users.TryAuthenticateAsync(new UserName("", "ivan"), "wrong", reporter, Ct));
        Assert.False(errors.HasErrors);
        Assert.Null(await users.TryAddUserAsync(new UserName("", "ivan"), "x", null, null, reporter, Ct));
        Assert.Equal(409, Status(errors));

        var id = user.UserIdentity.Id;
        UserLocalSecurity? security = null;
        users.UserLocalSecurityChanged += s => security = s;
        // Renames the user, changes the password and profile, and sets the first local security
        // value, which the raised event reports as PutWatermark.
        Assert.True(await users.TryUpdateUserAsync(id, new UserPropertiesUpdateRequest(new UserName("", "ivan2"), "new",
            new SubjectPropertiesUpdateRequest("other", null, new SubjectLocalSecurityUpdateRequest(true, null, null, null, null))), reporter, Ct));
        Assert.True(security!.LocalSecurity.PutWatermark);
        Assert.NotNull(await users.TryAuthenticateAsync(new UserName("", "ivan2"), "new", reporter, Ct));
        Assert.Equal("other", (await users.TryGetUserByIdAsync(id, reporter, Ct))!.Properties.ProfileName);
        // Renaming to a name another user already has fails with 409.
        Assert.False(await users.TryUpdateUserAsync(id, new UserPropertiesUpdateRequest(new UserName("", "petr"), null, null), reporter, Ct));
        Assert.Equal(409, Status(errors));

        var groupReporter = Reporters.CreateCreateOrUpdateUserGroupReporter(group.Id, errors = new ErrorsList());
        Assert.True(await users.TryUpdateUserGroupAsync(group.Id, new UserGroupProperties("Guards 2"), groupReporter, Ct));
        // Moves the group-less user into the nested group, so afterwards the root holds no users
        // and only the renamed top group.
        Assert.True(await users.TryMoveUserToGroupAsync(loner!.UserIdentity.Id, child!.Id, Reporters.CreateMoveUserToGroupReporter(id, child.Id, errors), Ct));
        var root = await users.GetTreeItemAsync(null, groupReporter, Ct);
        Assert.Equal(["Guards 2"], root.Groups.Select(g => g.Name));
        Assert.Empty(root.Users);
        var node = await users.GetTreeItemAsync(group.Id, groupReporter, Ct);
        // The top group lists the renamed user and the nested group; the user inside the nested
        // group is not listed at this level.
        Assert.Equal(["ivan2"], node.Users.Select(u => u.UserIdentity.UserName.Name));
        Assert.Equal(["Night"], node.Groups.Select(g => g.Name));
        // The name search answers with tree items; the single match has exactly one child, which
        // is the matching User.
        var found = Assert.Single(await users.GetUsersByNameAsync("petr", groupReporter, Ct));
        Assert.Equal("petr", ((User)Assert.Single(found.Children!).Item).UserIdentity.UserName.Name);
        Assert.False(errors.HasErrors);

        // The nested group still contains a user, so deleting it fails and records an error; the
        // same delete succeeds once that user is deleted.
        Assert.False(await users.TryDeleteUserGroupAsync(child.Id, Reporters.CreateDeleteUserGroupReporter(child.Id, errors), Ct));
        Assert.True(errors.HasErrors);
        var userReporter = Reporters.CreateUserOperationReporter(id, errors = new ErrorsList());
        Assert.True(await users.TryDeleteUserAsync(loner.UserIdentity.Id, userReporter, Ct));
        Assert.True(await users.TryDeleteUserGroupAsync(child.Id, Reporters.CreateDeleteUserGroupReporter(child.Id, errors), Ct));
        // The deleted user is no longer found, and the lookup leaves 404.
        Assert.Null(await users.TryGetUserByIdAsync(loner.UserIdentity.Id, userReporter, Ct));
        Assert.Equal(404, Status(errors));
    }

    [Fact]
    public async Task Roles_AddUpdateRemove_RelationsAndServersPermissions()
    {
        var (storage, _) = await CreateAsync();
        IRolesRepository roles = storage;
        var errors = new ErrorsList();
        var reporter = Reporters.CreateCreateOrUpdateRoleReporter(null, errors);

        var parent = await roles.TryAddRoleAsync("Admins", reporter, Ct);
        var role = await roles.TryAddRoleAsync("Operators", reporter, Ct);
        // Role names must be unique, so the second Admins gives null and 409.
        Assert.Null(await roles.TryAddRoleAsync("Admins", reporter, Ct));
        Assert.Equal(409, Status(errors));

        errors = new ErrorsList();
        var user = await ((IUsersRepository)storage).TryAddUserAsync(new UserName("", "ivan"), "pwd", null, null,
            Reporters.CreateCreateOrUpdateUserReporter(null, errors), Ct);
        var roleReporter = Reporters.CreateRoleOperationReporter(role!.Id, errors);
        RoleGraphEntry? graph = null;
        roles.RoleRelationsChanged += entry => graph = entry;
        // Makes Operators a member of Admins and gives it the user as a member; the
        // RoleRelationsChanged handler captures a graph entry listing that user.
        Assert.True(await roles.TryUpdateRoleRelationsAsync(role.Id, new RoleRelations([parent!.Id], [user!.UserIdentity.Id]), roleReporter, Ct));
        Assert.Equal([role], (await roles.TryGetRoleFullInfoAsync(parent.Id, roleReporter, Ct))!.Members);
        Assert.Equal([user.UserIdentity], graph!.Users);
        // The user's only direct role is Operators, whose MemberOf holds Admins.
        Assert.Equal([parent], (await roles.TryGetDirectRolesForUserAsync(user.UserIdentity.Id,
            Reporters.CreateUserOperationReporter(user.UserIdentity.Id, errors), Ct))!.Single().MemberOf);

        // Here the second local security value is set, which is read back below as
        // ForbidSnapshots.
        Assert.True(await roles.TryUpdateRolePropertiesAsync(role.Id, new RolePropertiesUpdateRequest("Guards",
            new SubjectPropertiesUpdateRequest("profile", null, new SubjectLocalSecurityUpdateRequest(null, true, null, null, null))), reporter, Ct));
        var description = await roles.TryGetRoleAsync(role.Id, roleReporter, Ct);
        Assert.Equal(("Guards", "profile", true), (description!.Identity.RoleName, description.Properties.ProfileName,
            description.Properties.LocalSecurity.ForbidSnapshots));
        Assert.Equal(new Dictionary<RoleId, string> { [role.Id] = "Guards" }, await roles.TryGetRolesNamesAsync([role.Id],
            Reporters.CreateRolesOperationReporter(errors), Ct));
        // The search text Gua matches the renamed role Guards but not Admins.
        Assert.Equal(["Guards"], (await roles.GetRolesAsync("Gua", Reporters.CreateRolesOperationReporter(errors), Ct)).Select(r => r.Identity.RoleName));
        // Renaming to an existing role name fails with 409.
        Assert.False(await roles.TryUpdateRolePropertiesAsync(role.Id, new RolePropertiesUpdateRequest("Admins", null),
            Reporters.CreateCreateOrUpdateRoleReporter(role.Id, errors), Ct));
        Assert.Equal(409, Status(errors));

        errors = new ErrorsList();
        var video = Reporters.CreateServerPermissionsOperationReporter(Video1, errors);
        var all = new Permissions { CanConnect = true, CanSetup = true, CanPlayArchive = true, CanControl = true };
        var permissions = new ServerPermissions(all, new Permissions { CanConnect = true }, [new ChannelPermissions { CanConnect = true }, new ChannelPermissions()],
            AccessLevel.FromUserFriendlyValue(3), 7);
        // The update function receives the stored permissions. The first call ignores them; the
        // second copies them and changes only TxLimit from 7 to 8, so the read shows everything
        // else unchanged.
        Assert.True(await roles.TryAddOrUpdateServerPermissionsAsync(role.Id, Video1, _ => permissions, video, Ct));
        Assert.True(await roles.TryAddOrUpdateServerPermissionsAsync(role.Id, Video1, old => ServerPermissions.CreateFrom(old!) with { TxLimit = 8 }, video, Ct));
        var read = await roles.TryGetServerPermissionsAsync(role.Id, Video1, video, Ct);
        Assert.Equal((all, true, false, 3, 8u), (read!.Server, read.Channels[0].CanConnect, read.Channels[1].CanConnect,
            read.AccessLevelForEvents.ToUserFriendlyValue(), read.TxLimit));
        Assert.Equal([Video1], await roles.TryGetVideoServersAsync(role.Id, roleReporter, Ct));

        var analyticsId = new AnalyticsServerId(Guid.NewGuid());
        var analytics = Reporters.CreateServerPermissionsOperationReporter(analyticsId, errors);
        Assert.True(await roles.TryAddOrUpdateServerPermissionsAsync(role.Id, analyticsId, _ => AnalyticsServerPermissions.EventsHandling, analytics, Ct));
        Assert.Equal(AnalyticsServerPermissions.EventsHandling, await roles.TryGetServerPermissionsAsync(role.Id, analyticsId, analytics, Ct));
        Assert.Equal([analyticsId], await roles.TryGetAnalyticsServersAsync(role.Id, roleReporter, Ct));
        // Returns the ids of the roles that held permissions for the removed server, here only
        // this role.
        Assert.Equal([role.Id], await roles.RemoveServerForAllRolesAsync(analyticsId, Reporters.CreateRepositoryReporter(errors), Ct));
        Assert.True(await roles.TryDeleteServerPermissionsAsync(role.Id, Video1, video, Ct));
        // Checked before the two failing calls below, each of which is expected to leave 404.
        Assert.False(errors.HasErrors);
        Assert.Null(await roles.TryGetServerPermissionsAsync(role.Id, analyticsId, analytics, Ct));
        Assert.Equal(404, Status(errors));
        Assert.False(await roles.TryDeleteServerPermissionsAsync(role.Id, Video1, video, Ct));
        Assert.Equal(404, Status(errors));

        errors = new ErrorsList();
        // Deleting the role makes a later lookup return null with 404.
        Assert.True(await roles.TryDeleteRoleAsync(role.Id, roleReporter, Ct));
        Assert.Null(await roles.TryGetRoleAsync(role.Id, Reporters.CreateRoleOperationReporter(role.Id, errors), Ct));
        Assert.Equal(404, Status(errors));
    }
}
