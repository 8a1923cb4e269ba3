/*
 * Integration tests that start the whole program host for each test, with a chosen
 * StorageScheme:Users backend, and drive the roles, users, user groups, users-profiles and
 * client-settings HTTP endpoints. Most calls go through host.Client as the signed-in admin; some
 * tests also sign in a second user through host.CreateClientAsync. Requests go through SendAsync,
 * which asserts success and deserializes with the host's own MVC JSON options, or through
 * StatusAsync when only the status code matters. Theories run the same steps against two backends
 * and pick the login, role and expected values per backend before the shared part.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Backend.Tests.Ad;
using Backend.Tests.EventsHandling;
using Backend.Tests.Servers;
using Backend.Tests.Start;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.SDK.API.RolesApi;
using TelreRex.Enterprise.SDK.API.UserGroupsApi;
using TelreRex.Enterprise.SDK.API.UsersApi;
using TelreRex.Enterprise.SDK.API.UsersProfilesApi;
using TelreRex.Enterprise.SDK.Core;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using Xunit;

namespace Backend.Tests.UsersConfig;

/// <summary>
/// Roles, users, user groups, profiles and client settings through the program's own host, the admin signed in,
/// with StorageScheme:Users "DB" or the debug repositories ("Debug").
/// </summary>
public class UsersConfigTests
{
    /// <summary>
    /// Overwrites StorageScheme:Users in the settings the host starts from; the test name comes
    /// from CallerMemberName, so callers never pass it. Only "AD" also sets an LdapConnection
    /// section, serialized from AdUsersRepositoryTests.Domain. The null-forgiving index assumes the
    /// StorageScheme section already exists in the settings.
    /// </summary>
    private static Task<ProgramHost> StartAsync(string users = "DB", [CallerMemberName] string test = "") =>
        ProgramHost.StartAsync(settings =>
        {
            settings["StorageScheme"]!["Users"] = users;
            if (users == "AD") // the test domain controller of scripts/test.sh
                settings["LdapConnection"] = JsonSerializer.SerializeToNode(AdUsersRepositoryTests.Domain);
        }, test);

    /// <summary>
    /// Takes the JSON options the app's MVC layer was configured with from the host's services, so
    /// request bodies and replies are written and read with the same naming and converters as the
    /// controllers use.
    /// </summary>
    private static JsonSerializerOptions Json(ProgramHost host) =>
        host.Services.GetRequiredService<IOptions<JsonOptions>>().Value.JsonSerializerOptions;

    /// <summary>
    /// Attaches a JSON body only when body is non-null, and fails the test on any non-2xx status
    /// with method, uri, status and response text in the message. A 204 returns default, so callers
    /// that ignore the reply pass object as T; any other success is read as T with the given
    /// options.
    /// </summary>
    private static async Task<T> SendAsync<T>(HttpClient client, HttpMethod method, string uri, object? body, JsonSerializerOptions json)
    {
        using var response = await client.SendAsync(new HttpRequestMessage(method, uri) { Content = body is null ? null : JsonContent.Create(body, options: json) });
        // The message is built before Assert.True runs, so the body is read on every call. With
        // the default completion option the content is buffered, so the JSON read below still sees
        // the whole body.
        Assert.True(response.IsSuccessStatusCode, $"{method} {uri}: {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return response.StatusCode == HttpStatusCode.NoContent ? default! : (await response.Content.ReadFromJsonAsync<T>(json))!;
    }

    /// <summary>
    /// Builds the request the same way as SendAsync but asserts nothing, for steps that expect an
    /// error status or only check the code.
    /// </summary>
    private static async Task<HttpStatusCode> StatusAsync(HttpClient client, HttpMethod method, string uri, object? body, JsonSerializerOptions json)
    {
        using var response = await client.SendAsync(new HttpRequestMessage(method, uri) { Content = body is null ? null : JsonContent.Create(body, options: json) });
        return response.StatusCode;
    }

    [Fact]
    public async Task Admin_CreatesRole_SetsPermissionsRelationsAndLocalSecurity_RenamesAndDeletesIt()
    {
        await using var host = await StartAsync();
        var (client, json) = (host.Client, Json(host));
        // Staff is created first so it can later be set as the role the new role is a member of.
        var staff = await SendAsync<RoleIdentity>(client, HttpMethod.Post, "api/Roles", new AddRoleRequest("Staff"), json);
        var role = await SendAsync<RoleIdentity>(client, HttpMethod.Post, "api/Roles", new AddRoleRequest("Operators"), json);
        var user = await SendAsync<User>(client, HttpMethod.Post, "api/Users", new AddUserRequest("ivan", "pw", null, null), json);

        const string serverId = "0180101900AAAAAAAAAAAA";
        // The video server object connects to the host's listener port with the given id and
        // password and three channels. The text after "public key " in its output is read as
        // base-64 to get the key the configuration needs.
        using var server = new StandInVideoServer(host.ListenerPort, serverId, "secret", channels: 3);
        var key = Convert.FromBase64String((await server.WaitForAsync("public key ")).Split("public key ")[1]);
        var errors = new ErrorsList();
        // The reporters factory is used outside any request, so it gets an accessor holding a
        // fresh DefaultHttpContext. Failures of the add go to errors, and the call must return
        // true.
        var reporters = new WebApiReportersFactory<UsersConfigTests>(NullLoggerFactory.Instance, new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
        Assert.True(await host.Services.GetRequiredService<IVideoServersConfigurationRepository>().TryAddServerConfigurationAsync(
            new(VideoServerId.Parse(serverId), key, "secret", serverId), reporters.CreateAddConfigurationReporter(VideoServerId.Parse(serverId), errors), default));
        var video = $"api/Roles/{role.Id.InternalId}/permissions/video?serverId={serverId}";
        // Polls until a GET on the role's video permissions succeeds, because the server's
        // channels are not readable right after its configuration is added.
        await StandInVideoServer.Until(async () => (await client.GetAsync(video)).IsSuccessStatusCode);
        // A new role starts with CanConnect false on every channel of the server.
        Assert.All((await SendAsync<VideoServerPermissions>(client, HttpMethod.Get, video, null, json)).Channels, c => Assert.False(c.Permissions.CanConnect));
        // Only channel index 1 is listed, with server-level connect and 2 as the events access
        // level. With three channels, the check below therefore expects [false, true, false].
        await SendAsync<object>(client, HttpMethod.Post, video, new SetVideoServerPermissionsRequest(
            [new(1, new ChannelPermissions { CanConnect = true })], new Permissions { CanConnect = true }, null, 2, null), json);
        var permissions = await SendAsync<VideoServerPermissions>(client, HttpMethod.Get, video, null, json);
        Assert.True(permissions.Server.CanConnect);
        Assert.Equal([false, true, false], permissions.Channels.Select(c => c.Permissions.CanConnect));
        Assert.Equal(2, permissions.AccessLevelForEvents);

        var analytics = $"api/Roles/{role.Id.InternalId}/permissions/analytics?serverId=deadc0de-4f4c-4550-5244-4f4d35444556";
        // The analytics URL uses an arbitrary server id; a role with nothing set for it still gets
        // 200.
        Assert.Equal(HttpStatusCode.OK, await StatusAsync(client, HttpMethod.Get, analytics, null, json)); // no permissions yet: empty ones
        await SendAsync<object>(client, HttpMethod.Post, analytics, new UpdateAnalyticsServerPermissionsRequest(AnalyticsServerPermissions.EventsHandling), json);
        Assert.Equal(AnalyticsServerPermissions.EventsHandling, await SendAsync<AnalyticsServerPermissions>(client, HttpMethod.Get, analytics, null, json));

        // Makes the role a member of Staff and adds the user to it. The user is then listed with
        // both role names, sorted with Order so the order of the reply does not matter.
        await SendAsync<object>(client, HttpMethod.Patch, $"api/Roles/{role.Id.InternalId}/relations",
            new UpdateRoleRelationsRequest([staff.Id], [new UserId(user.Id)]), json);
        // Only the second flag of the update is set, so the read-back below has that one true and
        // the other four false.
        await SendAsync<object>(client, HttpMethod.Patch, $"api/Roles/{role.Id.InternalId}/localSecurity",
            new LocalSecurityUpdateRequest(null, true, null, null, null), json);
        await SendAsync<object>(client, HttpMethod.Patch, $"api/Roles/{role.Id.InternalId}/properties", new UpdateRolePropertiesRequest("Guards", null, null), json);
        var entry = await SendAsync<RoleEntry>(client, HttpMethod.Get, $"api/Roles/{role.Id.InternalId}", null, json);
        Assert.Equal("Guards", entry.Name);
        Assert.Equal([staff], entry.MemberOf);
        Assert.Equal(["Guards", "Staff"], Assert.Single(entry.Users, u => u.Name == "ivan").Roles.Select(r => r.Name).Order());
        Assert.Equal(new LocalSecurity(false, true, false, false, false),
            await SendAsync<LocalSecurity>(client, HttpMethod.Get, $"api/Roles/{role.Id.InternalId}/localSecurity", null, json));

        await SendAsync<object>(client, HttpMethod.Delete, $"api/Roles/{role.Id.InternalId}", null, json);
        // After the delete only Staff is left, so the DB backend here starts with no roles of its
        // own.
        Assert.Equal([staff], (await SendAsync<RolesPage>(client, HttpMethod.Get, "api/Roles", null, json)).Roles);
    }

    [Fact]
    public async Task Roles_DuplicateName_409_UnknownId_404()
    {
        await using var host = await StartAsync();
        var json = Json(host);
        await SendAsync<RoleIdentity>(host.Client, HttpMethod.Post, "api/Roles", new AddRoleRequest("Staff"), json);

        // A second role with an existing name gives 409, and a GET for a random GUID gives 404.
        Assert.Equal(HttpStatusCode.Conflict, await StatusAsync(host.Client, HttpMethod.Post, "api/Roles", new AddRoleRequest("Staff"), json));
        Assert.Equal(HttpStatusCode.NotFound, await StatusAsync(host.Client, HttpMethod.Get, $"api/Roles/{Guid.NewGuid()}", null, json));
    }

    [Fact]
    public async Task Admin_CreatesUserInGroup_ChangesHim_MovesHim_ReadsTree_DeletesHim()
    {
        await using var host = await StartAsync();
        var (client, json) = (host.Client, Json(host));
        var day = await SendAsync<UsersGroup>(client, HttpMethod.Post, "api/UserGroups", new AddUserGroupRequest("Day", null), json);
        var night = await SendAsync<UsersGroup>(client, HttpMethod.Post, "api/UserGroups", new AddUserGroupRequest("Night", null), json);
        var user = await SendAsync<User>(client, HttpMethod.Post, "api/Users", new AddUserRequest("ivan", "pw", new UserGroupId(day.Id), null), json);
        // A tree query with groupId lists only that group's direct items, here the single new
        // user.
        Assert.Equal([user], await SendAsync<List<UsersTreeItem>>(client, HttpMethod.Get, $"api/Users/tree?groupId={day.Id}", null, json));

        // Renames the user, sets a new password and the profile "night"; the old credentials no
        // longer sign in, the new ones do.
        await SendAsync<object>(client, HttpMethod.Patch, $"api/Users/{user.Id}", new UpdateUserRequest("ivan2", "new", "night", null), json);
        Assert.Null(await host.SignInAsync("ivan", "pw"));
        Assert.NotNull(await host.SignInAsync("ivan2", "new"));
        // Moving to another group takes the target in the path and sends no body.
        await SendAsync<object>(client, HttpMethod.Patch, $"api/Users/{user.Id}/group/{night.Id}", null, json);

        // The root tree lists only the two groups; users inside a group appear only when that
        // group is queried.
        Assert.Equal([day, night], await SendAsync<List<UsersTreeItem>>(client, HttpMethod.Get, "api/Users/tree", null, json));
        Assert.Empty(await SendAsync<List<UsersTreeItem>>(client, HttpMethod.Get, $"api/Users/tree?groupId={day.Id}", null, json));
        Assert.Equal([user with { Name = "ivan2", ProfileName = "night" }],
            await SendAsync<List<UsersTreeItem>>(client, HttpMethod.Get, $"api/Users/tree?groupId={night.Id}", null, json));
        // Search returns groups that wrap the matching users, so the result is one
        // FilteredUsersGroup whose single child carries the renamed user and profile.
        var found = Assert.IsType<FilteredUsersGroup>(Assert.Single(await SendAsync<List<FilteredUsersTreeItem>>(client, HttpMethod.Get, "api/Users/search?filter=ivan", null, json)));
        Assert.Equal(new FilteredUser(user.Id, "ivan2", "night"), Assert.Single(found.Children));

        await SendAsync<object>(client, HttpMethod.Delete, $"api/Users/{user.Id}", null, json);
        Assert.Empty(await SendAsync<List<UsersTreeItem>>(client, HttpMethod.Get, $"api/Users/tree?groupId={night.Id}", null, json));
    }

    [Fact]
    public async Task Admin_CreatesRenamesAndDeletesUserGroup()
    {
        await using var host = await StartAsync();
        var (client, json) = (host.Client, Json(host));
        var group = await SendAsync<UsersGroup>(client, HttpMethod.Post, "api/UserGroups", new AddUserGroupRequest("Guards", null), json);

        await SendAsync<object>(client, HttpMethod.Patch, $"api/UserGroups/{group.Id}", new UpdateUserGroupRequest("Guards 2"), json);
        // The rename shows in the root tree as the same group record with only Name changed.
        Assert.Equal([group with { Name = "Guards 2" }], await SendAsync<List<UsersTreeItem>>(client, HttpMethod.Get, "api/Users/tree", null, json));
        await SendAsync<object>(client, HttpMethod.Delete, $"api/UserGroups/{group.Id}", null, json);
        Assert.Empty(await SendAsync<List<UsersTreeItem>>(client, HttpMethod.Get, "api/Users/tree", null, json));
    }

    [Theory]
    [InlineData("DB")]
    [InlineData("Debug")]
    public async Task Admin_StoresListsReadsAndDeletesUsersProfile(string users)
    {
        await using var host = await StartAsync(users);
        var (client, json) = (host.Client, Json(host));

        // A profile is stored as base-64 text under its name in the path. The GET reply is read
        // back as byte[], which System.Text.Json decodes from base-64, giving [1, 2, 3].
        await SendAsync<object>(client, HttpMethod.Put, "api/UsersProfiles/day", new AddProfileRequest(Convert.ToBase64String([1, 2, 3])), json);
        Assert.Equal(["day"], await SendAsync<List<string>>(client, HttpMethod.Get, "api/UsersProfiles", null, json));
        Assert.Equal([1, 2, 3], await SendAsync<byte[]>(client, HttpMethod.Get, "api/UsersProfiles/day", null, json));
        await SendAsync<object>(client, HttpMethod.Delete, "api/UsersProfiles/day", null, json);
        Assert.Empty(await SendAsync<List<string>>(client, HttpMethod.Get, "api/UsersProfiles", null, json));
    }

    [Theory]
    [InlineData("DB")]
    [InlineData("Debug")]
    public async Task User_ReadsClientSettings_AndIsForbiddenAdminEndpoints(string users)
    {
        await using var host = await StartAsync(users);
        var json = Json(host);
        // the debug repositories' one user (profile "enterprise", in a role with no restriction), signed in with "testPassword"
        var (login, password, profile, security) = (Environment.UserName, "testPassword", "enterprise", new LocalSecurity(false, false, false, false, false));
        // With DB storage the test builds its own user and role: the role gives the profile and
        // sets only the fourth local-security flag, which the user should then read.
        if (users == "DB")
        {
            (login, password, profile, security) = ("olga", "pw", "viewer", new LocalSecurity(false, false, false, true, false));
            var user = await SendAsync<User>(host.Client, HttpMethod.Post, "api/Users", new AddUserRequest(login, password, null, null), json);
            var role = await SendAsync<RoleIdentity>(host.Client, HttpMethod.Post, "api/Roles", new AddRoleRequest("Viewers"), json);
            await SendAsync<object>(host.Client, HttpMethod.Patch, $"api/Roles/{role.Id.InternalId}/relations", new UpdateRoleRelationsRequest(null, [new UserId(user.Id)]), json);
            await SendAsync<object>(host.Client, HttpMethod.Patch, $"api/Roles/{role.Id.InternalId}/properties", new UpdateRolePropertiesRequest(null, profile, null), json);
            await SendAsync<object>(host.Client, HttpMethod.Patch, $"api/Roles/{role.Id.InternalId}/localSecurity", new LocalSecurityUpdateRequest(null, null, null, true, null), json);
        }
        // Stores one byte under the profile the user resolves to, so the user's profile read must
        // return [7].
        await SendAsync<object>(host.Client, HttpMethod.Put, $"api/UsersProfiles/{profile}", new AddProfileRequest(Convert.ToBase64String([7])), json);
        using var client = await host.CreateClientAsync(login, password);

        Assert.Equal([7], await SendAsync<byte[]>(client, HttpMethod.Get, "api/ClientSettings/profile", null, json));
        Assert.Equal(security, await SendAsync<LocalSecurity>(client, HttpMethod.Get, "api/ClientSettings/localSecurity", null, json));
        Assert.Equal(login, (await SendAsync<UserDescription>(client, HttpMethod.Get, "api/ClientSettings/userDescription", null, json)).UserName.Name);
        // The non-admin client gets 403 from an admin endpoint.
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(client, HttpMethod.Get, "api/Roles", null, json));
    }

    [Theory]
    [InlineData("DB")]
    [InlineData("AD")]
    public async Task Admin_SetsAUsersOwnLocalSecurity_TheUserGetsItWithHisRoles_AndTheAdminStreamTellsOfIt(string users)
    {
        await using var host = await StartAsync(users);
        var (client, json) = (host.Client, Json(host));
        // in AD: bob of the role (group) Guards
        var (login, password, role) = (@"TEST\bob", "B0bPass!xy", (await SendAsync<RolesPage>(client, HttpMethod.Get, "api/Roles", null, json)).Roles.FirstOrDefault(r => r.Name == "Guards"));
        if (users == "DB")
        {
            (login, password, role) = ("olga", "pw", await SendAsync<RoleIdentity>(client, HttpMethod.Post, "api/Roles", new AddRoleRequest("Guards"), json));
            var olga = await SendAsync<User>(client, HttpMethod.Post, "api/Users", new AddUserRequest(login, password, null, null), json);
            await SendAsync<object>(client, HttpMethod.Patch, $"api/Roles/{role.Id.InternalId}/relations", new UpdateRoleRelationsRequest(null, [new UserId(olga.Id)]), json);
        }
        // Gives the role the fourth flag before the user signs in, so the later merged read can
        // show both sources.
        await SendAsync<object>(client, HttpMethod.Patch, $"api/Roles/{role!.Id.InternalId}/localSecurity", new LocalSecurityUpdateRequest(null, null, null, true, null), json);
        using var user = await host.CreateClientAsync(login, password);
        var userId = (await SendAsync<UserDescription>(user, HttpMethod.Get, "api/ClientSettings/userDescription", null, json)).Id;
        // Subscribes to the admin's event stream before the change so the resulting event is not
        // missed.
        using var admin = await EventsHandlingProgramTests.SubscribeAsync(client, "admin");

        // Sets only the first flag on the user. The admin's read of the user's own settings shows
        // just that flag, while the user's client-settings read also carries the role's fourth
        // flag: (true, false, false, true, false).
        await SendAsync<object>(client, HttpMethod.Patch, $"api/Users/{userId}/localSecurity", new LocalSecurityUpdateRequest(true, null, null, null, null), json);
        Assert.Equal(new LocalSecurity(true, false, false, false, false), await SendAsync<LocalSecurity>(client, HttpMethod.Get, $"api/Users/{userId}/localSecurity", null, json));
        Assert.Equal(new LocalSecurity(true, false, false, true, false), await SendAsync<LocalSecurity>(user, HttpMethod.Get, "api/ClientSettings/localSecurity", null, json));
        // The event named user_local_security_changed carries the user's id as a string.
        Assert.Equal(userId.ToString(), (await EventsHandlingProgramTests.NextEventAsync(admin, "user_local_security_changed")).GetProperty("id").GetString());
        Assert.Equal(HttpStatusCode.NotFound, await StatusAsync(client, HttpMethod.Get, $"api/Users/{Guid.NewGuid()}/localSecurity", null, json));
    }

    [Fact]
    public async Task DebugRepositories_AreRead_AndRefuseWrites()
    {
        // Debug storage is read-only for roles and groups and comes with two roles and one user
        // named after the OS account running the tests.
        await using var host = await StartAsync("Debug");
        var (client, json) = (host.Client, Json(host));

        var roles = (await SendAsync<RolesPage>(client, HttpMethod.Get, "api/Roles", null, json)).Roles;
        Assert.Equal(["Role", "Root role"], roles.Select(r => r.Name).Order());
        var entry = await SendAsync<RoleEntry>(client, HttpMethod.Get, $"api/Roles/{roles.Single(r => r.Name == "Role").Id.InternalId}", null, json);
        Assert.Equal(Environment.UserName, Assert.Single(entry.Users).Name);
        var tree = await SendAsync<List<UsersTreeItem>>(client, HttpMethod.Get, "api/Users/tree", null, json);
        Assert.Equal(Environment.UserName, Assert.IsType<User>(Assert.Single(tree, i => i is User)).Name);
        Assert.Equal(HttpStatusCode.NotFound, await StatusAsync(client, HttpMethod.Get, $"api/Roles/{Guid.NewGuid()}", null, json));

        // Adding a role or a group gives 501, while adding a user gives 409 instead.
        Assert.Equal(HttpStatusCode.NotImplemented, await StatusAsync(client, HttpMethod.Post, "api/Roles", new AddRoleRequest("Staff"), json));
        Assert.Equal(HttpStatusCode.NotImplemented, await StatusAsync(client, HttpMethod.Post, "api/UserGroups", new AddUserGroupRequest("Day", null), json));
        Assert.Equal(HttpStatusCode.Conflict, await StatusAsync(client, HttpMethod.Post, "api/Users", new AddUserRequest("ivan", "pw", null, null), json));
    }
}
