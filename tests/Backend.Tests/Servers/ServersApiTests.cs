/*
 * Drives the server administration endpoints end to end: each test starts the program with
 * ProgramHost, calls it over HTTP through the host's client and checks the JSON it returns. Video
 * servers are not added by hand. A StandInVideoServer process dials in to the host's listener,
 * shows up as a pending request, and is then approved, connected, read and removed through
 * api/VideoServers. Analytics servers are added by address against an AnalyticsServerProcess. Role
 * permissions written through the repositories decide what a second, ordinary user may reach. The
 * polling helper Until, imported from StandInVideoServer, waits for changes that happen in the
 * background.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Backend.Tests.EventsHandling;
using Backend.Tests.Start;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.Localization.Properties;
using Xunit;
using static Backend.Tests.Servers.StandInVideoServer;

namespace Backend.Tests.Servers;

/// <summary>
/// api/VideoServers, api/AnalyticsServers and api/VideoServersPermissionAudit through the program's own host, with the stand-in
/// video server dialling in to its listener and the stand-in analytics server.
/// </summary>
public class ServersApiTests
{
    private const string Id = "0180101900AAAAAAAAAAAA";

    /// <summary>
    /// Parses a GET response body as a JsonArray so the assertions can index into it and use LINQ
    /// on it.
    /// </summary>
    private static async Task<JsonArray> GetArrayAsync(HttpClient client, string uri) => (await client.GetFromJsonAsync<JsonArray>(uri))!;

    [Fact]
    public async Task DialledInServer_IsApproved_Listed_ReadAndDeleted_ThenDismissedWhenPending()
    {
        await using var host = await ProgramHost.StartAsync();
        var client = host.Client;
        using var server = new StandInVideoServer(host.ListenerPort, Id, "secret");

        // The dial-in happens asynchronously, so the test polls until exactly one pending request
        // is listed before it reads that request.
        await Until(async () => (await GetArrayAsync(client, "api/VideoServers/new")).Count == 1);
        var request = (await GetArrayAsync(client, "api/VideoServers/new"))[0]!;
        Assert.Equal((Id, "Video server stand-in", "127.0.0.1"),
            ((string)request["id"]!, (string)request["title"]!, (string)request["remoteHost"]!));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/VideoServers/{Id}/channels")).StatusCode); // not connected
        // Approving an id that has no pending request is refused with 400, and the real pending
        // request is left in place for the next step.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await client.PostAsJsonAsync("api/VideoServers/0180101900BBBBBBBBBBBB", new { password = "secret" })).StatusCode); // no request

        // Approval with a wrong password still answers 204. The failure only appears once the
        // connection attempt runs, as the listed server's lastError, and the request leaves the
        // pending list anyway.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync($"api/VideoServers/{Id}", new { password = "wrong" })).StatusCode);
        await Until(async () => (string?)(await GetArrayAsync(client, "api/VideoServers"))[0]!["lastError"] == Resource.ListenerLogger_ServerAuthentificationError);
        Assert.Empty(await GetArrayAsync(client, "api/VideoServers/new"));

        // Correcting the password on the already approved entry is what lets the connection
        // succeed, and the test then waits for isConnected.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PatchAsJsonAsync($"api/VideoServers/{Id}/password", new { password = "secret" })).StatusCode);
        await Until(async () => (bool)(await GetArrayAsync(client, "api/VideoServers"))[0]!["isConnected"]!);
        var entry = (await GetArrayAsync(client, "api/VideoServers"))[0]!;
        Assert.Equal((Id, "Video server stand-in", null, 0u), ((string)entry["id"]!, (string?)entry["title"], (string?)entry["lastError"],
            (uint)entry["licenseApprovedChannels"]!)); // the licence stand-in approves no channel
        // These lists answer only after the connection is made; before it, the channels call gave
        // 404.
        Assert.Equal(["Camera 1", "Camera 2"], (await GetArrayAsync(client, $"api/VideoServers/{Id}/channels")).Select(c => (string)c!["title"]!));
        Assert.Equal(["Relay 1", "Relay 2"], (await GetArrayAsync(client, $"api/VideoServers/{Id}/channels/1/pins")).Select(p => (string)p!["name"]!));
        Assert.Equal(["Alarm", "Door open", "Manual recording"],
            (await GetArrayAsync(client, $"api/VideoServers/{Id}/userEvents")).Select(e => (string)e!["name"]!));
        // The capabilities endpoint returns the repository's Capabilities value as a plain
        // integer.
        Assert.Equal((int)host.Services.GetRequiredService<IVideoServersConfigurationRepository>().Capabilities,
            await client.GetFromJsonAsync<int>("api/VideoServers/Capabilities"));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/VideoServers/{Id}?updateUsers=true")).StatusCode);
        Assert.Empty(await GetArrayAsync(client, "api/VideoServers"));
        await Until(async () => (await GetArrayAsync(client, "api/VideoServers/new")).Count == 1); // dropped, it dials in again
        // DELETE on api/VideoServers/new dismisses the pending request that the redial created,
        // leaving none.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("api/VideoServers/new")).StatusCode);
        Assert.Empty(await GetArrayAsync(client, "api/VideoServers/new"));
    }

    [Fact]
    public async Task AnalyticsServer_IsAdded_Listed_Read_Changed_AndDeleted_AndAFailedConnectionIsReported()
    {
        await using var host = await ProgramHost.StartAsync();
        var client = host.Client;
        using var server = new AnalyticsServerProcess("secret", "0,2");
        var address = server.Address.ToString();

        // A wrong password is refused with 400 and a body that mentions the login failure.
        using (var wrong = await client.PostAsJsonAsync("api/AnalyticsServers", new { address = new { uri = address }, password = "wrong" }))
            Assert.Equal((HttpStatusCode.BadRequest, true), (wrong.StatusCode, (await wrong.Content.ReadAsStringAsync()).Contains("wrong login or password")));
        // An address whose server info cannot be fetched gives 500, with the localized error
        // followed by that address in parentheses.
        using (var nobody = await client.PostAsJsonAsync("api/AnalyticsServers", new { address = new { uri = "http://127.0.0.1:1/" }, password = "secret" }))
            Assert.Equal((HttpStatusCode.InternalServerError, true), (nobody.StatusCode,
                (await nobody.Content.ReadAsStringAsync()).Contains($"{Resource.AnalyticsServersWatcher_GetServerInfoError} (http://127.0.0.1:1/)")));
        // Neither failed add left an entry behind.
        Assert.Empty(await GetArrayAsync(client, "api/AnalyticsServers"));

        // A successful add answers with the new entry, whose id is the one the analytics process
        // reports.
        using var add = await client.PostAsJsonAsync("api/AnalyticsServers", new { address = new { uri = address }, password = "secret" });
        var added = (await add.Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal((server.Id.ToString(), "Hall analytics", true), ((string)added["id"]!, (string)added["title"]!, (bool)added["isConnected"]!));
        var entry = Assert.Single(await GetArrayAsync(client, "api/AnalyticsServers"))!;
        Assert.Equal((address, "Hall analytics", true), ((string)entry["address"]!["uri"]!, (string)entry["title"]!, (bool)entry["isConnected"]!));
        // Channels are listed as index and title; the expected indexes are 0 and 2, not a
        // consecutive range.
        Assert.Equal(["0 Analytics channel 0", "2 Analytics channel 2"],
            (await GetArrayAsync(client, $"api/AnalyticsServers/{server.Id}/channels")).Select(c => $"{c!["index"]} {c["title"]}"));
        Assert.Equal((int)host.Services.GetRequiredService<IAnalyticsServersConfigurationRepository>().Capabilities,
            await client.GetFromJsonAsync<int>("api/AnalyticsServers/Capabilities"));

        // the analytics sign-in: refused by a role without permissions on the server and to an unknown server, given with them
        var reporters = new WebApiReportersFactory<ServersApiTests>(NullLoggerFactory.Instance, new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
        // The user, the role and the link between them are created directly through the
        // repositories. Each call reports into errors, which is checked for emptiness further
        // down.
        var (errors, roles) = (new ErrorsList(), host.Services.GetRequiredService<IRolesRepository>());
        var user = (await host.Services.GetRequiredService<IUsersRepository>().TryAddUserAsync(new UserName("", "ivan"), "pwd", null, null,
            reporters.CreateCreateOrUpdateUserReporter(null, errors), default))!.UserIdentity;
        var role = (await roles.TryAddRoleAsync("Operators", reporters.CreateCreateOrUpdateRoleReporter(null, errors), default))!;
        // RoleRelations puts ivan into the role, which has no server permissions yet.
        await roles.TryUpdateRoleRelationsAsync(role.Id, new RoleRelations(null, [user.Id]), reporters.CreateRoleOperationReporter(role.Id, errors), default);
        using var ivan = await host.CreateClientAsync("ivan", "pwd");
        // The configured server he has no permissions on and a random unknown id get the same 404
        // with the same body, so the reply does not reveal which case applied.
        foreach (var id in new[] { server.Id, new AnalyticsServerId(Guid.NewGuid()) })
            using (var refused = await ivan.PostAsJsonAsync("api/AnalyticsServerAuth", id.ToString()))
                Assert.Equal((HttpStatusCode.NotFound, $"[\"{Resource.ServerNotFound}\"]"), (refused.StatusCode, await refused.Content.ReadAsStringAsync()));
        // Granting EventsHandling on this single server is enough for the sign-in to succeed.
        await roles.TryAddOrUpdateServerPermissionsAsync(role.Id, server.Id, _ => AnalyticsServerPermissions.EventsHandling,
            reporters.CreateServerPermissionsOperationReporter(server.Id, errors), default);
        Assert.Equal(HttpStatusCode.OK, (await ivan.PostAsJsonAsync("api/AnalyticsServerAuth", server.Id.ToString())).StatusCode);
        // with the permission he reads the server's channels, not the servers' list
        Assert.Equal(2, (await GetArrayAsync(ivan, $"api/AnalyticsServers/{server.Id}/channels")).Count);
        // Listing all analytics servers stays forbidden to him despite that permission.
        Assert.Equal(HttpStatusCode.Forbidden, (await ivan.GetAsync("api/AnalyticsServers")).StatusCode);
        Assert.False(errors.HasErrors);

        // Renames the server on the process side; the stored title changes only after POST
        // UpdateTitles, which the next lines check.
        await server.Command("name Lobby analytics", "NAME");
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/AnalyticsServers/UpdateTitles", null)).StatusCode);
        Assert.Equal("Lobby analytics", (string)(await GetArrayAsync(client, "api/AnalyticsServers"))[0]!["title"]!);
        // The same server under another host name, so the address really changes while the process
        // stays reachable.
        var localhost = address.Replace("127.0.0.1", "localhost");
        Assert.Equal(HttpStatusCode.NoContent,
            (await client.PatchAsJsonAsync($"api/AnalyticsServers/{server.Id}/uri", new { newAddress = new { uri = localhost } })).StatusCode);
        // The password is sent again after the address change, and the listed uri then shows the
        // new address.
        Assert.Equal(HttpStatusCode.NoContent,
            (await client.PatchAsJsonAsync($"api/AnalyticsServers/{server.Id}/password", new { password = "secret" })).StatusCode);
        Assert.Equal(localhost, (string)(await GetArrayAsync(client, "api/AnalyticsServers"))[0]!["address"]!["uri"]!);
        await server.WaitFor("SIGNED-IN"); // signed in again at the new address
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"api/AnalyticsServers/{server.Id}?updateUsers=true")).StatusCode);
        Assert.Empty(await GetArrayAsync(client, "api/AnalyticsServers"));
    }

    [Fact]
    public async Task PermissionAudit_ShowsWhichRolesCanUseAChannel()
    {
        await using var host = await ProgramHost.StartAsync();
        var reporters = new WebApiReportersFactory<ServersApiTests>(NullLoggerFactory.Instance,
            new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
        var errors = new ErrorsList();
        var roles = host.Services.GetRequiredService<IRolesRepository>();
        var user = (await host.Services.GetRequiredService<IUsersRepository>().TryAddUserAsync(new UserName("", "ivan"), "pwd", null, null,
            reporters.CreateCreateOrUpdateUserReporter(null, errors), default))!.UserIdentity;
        // No video server is configured or started in this test; permissions are stored against
        // the parsed id alone.
        var serverId = VideoServerId.Parse(Id);
        // Two roles for the same user, both allowed to connect to the server. They differ only in
        // CanConnect for the second entry of the channel permissions list, which is channel index
        // 1.
        foreach (var (name, canConnect) in new[] { ("Operators", true), ("Guests", false) })
        {
            var role = (await roles.TryAddRoleAsync(name, reporters.CreateCreateOrUpdateRoleReporter(null, errors), default))!;
            await roles.TryUpdateRoleRelationsAsync(role.Id, new RoleRelations(null, [user.Id]), reporters.CreateRoleOperationReporter(role.Id, errors), default);
            await roles.TryAddOrUpdateServerPermissionsAsync(role.Id, serverId, _ => new ServerPermissions(new Permissions { CanConnect = true },
                new Permissions(), [new ChannelPermissions(), new ChannelPermissions { CanConnect = canConnect }], AccessLevel.ZeroLevel, 1),
                reporters.CreateServerPermissionsOperationReporter(serverId, errors), default);
        }
        Assert.False(errors.HasErrors);

        // The audit asks which roles grant what for one user, server and channel; for the Channel
        // object type, channelIndex is required.
        var query = $"api/VideoServersPermissionAudit?userId={user.Id}&serverId={Id}&permissionObjectType=Channel";
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.GetAsync(query)).StatusCode); // no channel index
        var audit = await GetArrayAsync(host.Client, query + "&channelIndex=1");
        // One item per role with that role's channel permissions; the items are sorted because the
        // response order is not part of the check.
        Assert.Equal(["Guests false", "Operators true"],
            audit.Select(i => $"{i!["role"]!["name"]} {i["permissions"]!["canConnect"]}").Order());
    }
}
