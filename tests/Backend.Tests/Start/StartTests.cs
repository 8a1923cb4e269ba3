/*
 * Starts the whole program once through ProgramHost on a fresh database and checks over HTTP what
 * clients see. It covers anonymous and signed-in answers, the enabled features, the licence, the
 * events hub negotiation, JSON conversion of id-keyed dictionaries and the metrics page.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.StatusApi;
using TelreRex.Enterprise.SDK.API.VersionInfoApi;
using Xunit;

namespace Backend.Tests.Start;

/// <summary>
/// The program as it starts: its own host on a fresh database, the admin signed in.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task Program_StartsOnPostgreSql_AdminSignsIn_AndStatusAnswers()
    {
        await using var host = await ProgramHost.StartAsync();
        var anonymous = host.Server.CreateClient();

        Assert.NotNull(await anonymous.GetFromJsonAsync<VersionInfo>("api/Status/versionInfo"));
        // A wrong password makes SignInAsync return null, and the raw login request is answered
        // with 401.
        Assert.Null(await host.SignInAsync(ProgramHost.AdminName, "wrong"));
        using (var refused = await anonymous.PostAsJsonAsync("api/Auth/login", new { Login = ProgramHost.AdminName, Password = "wrong" }))
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("api/Status/time")).StatusCode);

        // The server time must lie within a minute of the test's clock.
        Assert.InRange(await host.Client.GetFromJsonAsync<DateTime>("api/Status/time"), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        Assert.Equal(["ChannelsReserving", "EventsHandling", "ShowServersLocalUsers"],
            (await host.Client.GetFromJsonAsync<List<string>>("api/Status/features"))!.Order());
        var license = (await host.Client.GetFromJsonAsync<LicenseInfo>("api/Status/license"))!;
        Assert.True(license.IsDemo); // the Guardant stand-in refuses the licence
        Assert.Equal((0u, 0u, 0u), (license.MaxChannelsCount, license.UsedChannelsCount, license.MaxReservedChannelsCount!.Value));
        Assert.NotEmpty(license.Errors);

        using (var hub = await host.Client.PostAsync("hub/EventsHandling/negotiate?negotiateVersion=1", null))
            Assert.Equal(HttpStatusCode.OK, hub.StatusCode);
        var json = host.Services.GetRequiredService<IOptions<JsonOptions>>().Value.JsonSerializerOptions;
        // RoleId keys serialize as their Guid text and VideoServerId values as their id string,
        // and the round trip must give an equal dictionary.
        var ids = new Dictionary<RoleId, VideoServerId?> { [new(Guid.Empty)] = VideoServerId.Parse("0180101900AAAAAAAAAAAA") };
        Assert.Equal("""{"00000000-0000-0000-0000-000000000000":"0180101900AAAAAAAAAAAA"}""", JsonSerializer.Serialize(ids, json));
        Assert.Equal(ids, JsonSerializer.Deserialize<Dictionary<RoleId, VideoServerId?>>(JsonSerializer.Serialize(ids, json), json));

        // Metrics are read with the anonymous client, so they need no token.
        var metrics = await anonymous.GetStringAsync("metrics");
        Assert.Contains("total_onlineUsers", metrics);
        Assert.Contains("total_onlineVideoServers", metrics);
        Assert.Contains("total_onlineAnalyticsServers", metrics);
    }
}
