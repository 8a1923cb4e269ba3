/*
 * Drives channels reserving end to end through ProgramHost and two StandInVideoServer instances
 * connected to its listener. ConfigureAsync approves both servers, then PUTs channel 0 of the
 * first as reserving and the second as a backup server; DropAsync makes the first server
 * disconnect. The licence check refuses backup channels, so SwitchAsync uses reflection to reach
 * the running service and does by hand what the waiting switch operation would do. Results are
 * checked through the HTTP endpoints, the history storage and the lines the servers log. The
 * remaining tests cover refused configuration, history queries, access and the feature turned off.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Backend.Tests.Servers;
using Backend.Tests.Start;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.Localization.Properties;
using TelreRex.Enterprise.SDK.API.ChannelsReservingApi;
using TelreRex.Enterprise.SDK.API.StatusApi;
using TelreRex.Enterprise.SDK.API.VideoServersApi;
using TelreRex.Enterprise.Services.ChannelsReserving;
using TelreRex.Enterprise.Services.Servers;
using Xunit;
using static Backend.Tests.Servers.StandInVideoServer;
using ReservingChannelDescription = TelreRex.Enterprise.SDK.API.ChannelsReservingApi.ReservingChannelDescription;

namespace Backend.Tests.ChannelsReserving;

/// <summary>
/// Channels reserving through the program's own host (feature on) with two stand-in video servers approved: the first one's
/// channel 0 reserved, the second a backup server. The Guardant stand-in refuses backup channels: the switch is run from
/// behind that check.
/// </summary>
public class ChannelsReservingTests
{
    private const string Api = "api/ChannelsReserving/", ReservedId = "0180101900AAAAAAAAAAAA", BackupId = "0180101900BBBBBBBBBBBB";
    private static readonly VideoServerId Reserved = VideoServerId.Parse(ReservedId), Backup = VideoServerId.Parse(BackupId);
    /// <summary>
    /// Channel 0 of each server: the reserved channel and the backup channel the switch moves it
    /// to.
    /// </summary>
    private static readonly ChannelId<VideoServerId> ReservedChannel = new(Reserved, 0), BackupChannel = new(Backup, 0);
    private static readonly WebApiReportersFactory<ChannelsReservingTests> Reporters =
        new(NullLoggerFactory.Instance, new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with an empty list.
    /// </summary>
    private readonly ErrorsList _errors = new();

    /// <summary>
    /// The host's own MVC JSON options, so requests and replies use the same serialization as the
    /// API.
    /// </summary>
    private static JsonSerializerOptions Json(ProgramHost host) => host.Services.GetRequiredService<IOptions<JsonOptions>>().Value.JsonSerializerOptions;

    private static async Task<T> GetAsync<T>(ProgramHost host, string url) => (await host.Client.GetFromJsonAsync<T>(Api + url, Json(host)))!;

    private static async Task<HttpResponseMessage> PutAsync<T>(ProgramHost host, string url, T body) =>
        await host.Client.PutAsJsonAsync(Api + url, body, Json(host));

    /// <summary>
    /// Waits for the line in which the server logs its public key, takes the Base64 after the
    /// marker, and adds the server's configuration with that key and the same secret the server was
    /// started with. It then waits until the watcher reports the server connected.
    /// </summary>
    private async Task ApproveAsync(ProgramHost host, StandInVideoServer server, string id)
    {
        var key = Convert.FromBase64String((await server.WaitForAsync("public key ")).Split("public key ")[1]);
        var serverId = VideoServerId.Parse(id);
        Assert.True(await host.Services.GetRequiredService<IVideoServersConfigurationRepository>().TryAddServerConfigurationAsync(
            new(serverId, key, "secret", id), Reporters.CreateAddConfigurationReporter(serverId, _errors), CancellationToken.None));
        await Until(() => host.Services.GetRequiredService<ConnectedVideoServersWatcher>().TryGetServer(serverId, out _));
    }

    /// <summary>Both servers approved; PUT reservingChannels (channel 0 of the first) and PUT backupServers (the second).</summary>
    private async Task ConfigureAsync(ProgramHost host, StandInVideoServer reserved, StandInVideoServer backup)
    {
        await ApproveAsync(host, reserved, ReservedId);
        await ApproveAsync(host, backup, BackupId);
        // Once the first server has a reserving channel, only the second is offered as backupable.
        Assert.Equal(HttpStatusCode.NoContent, (await PutAsync(host, "reservingChannels",
            new[] { new ReservingChannelConfig(Reserved, 0, 1) })).StatusCode);
        Assert.Equal([Backup], (await GetAsync<ServersListEntry[]>(host, "backupableServers")).Select(s => s.Id));
        Assert.Equal(HttpStatusCode.NoContent, (await PutAsync(host, "backupServers", new[] { Backup })).StatusCode);
    }

    /// <summary>The first server drops its connection: its channel's switch operation starts and waits for a backup channel.</summary>
    private static async Task DropAsync(ProgramHost host, StandInVideoServer server)
    {
        server.Send("drop 600");
        // Waits until the watcher no longer lists the server as connected.
        await Until(() => !host.Services.GetRequiredService<ConnectedVideoServersWatcher>().TryGetServer(Reserved, out _));
    }

    /// <summary>
    /// Reads a non-public instance property by reflection; if the property is renamed or removed,
    /// the null-forgiving access throws.
    /// </summary>
    private static object? Get(object target, string property) =>
        target.GetType().GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target);

    /// <summary>The running reserving service's parts and its switch operations by reserved channel.</summary>
    private static (ChannelsReservingService.ServiceKit Kit, Dictionary<ChannelId<VideoServerId>, SwitchOperation> Operations) Reserving(
        ProgramHost host)
    {
        // Exactly one starter must be registered among the hosted services; its service is reached
        // through its non-public properties.
        var starter = host.Services.GetServices<IHostedService>().OfType<ChannelsReservingServiceStarter>().Single();
        var service = Get(starter, "ChannelsReservingService")!;
        return ((ChannelsReservingService.ServiceKit)Get(service, "Services")!,
            (Dictionary<ChannelId<VideoServerId>, SwitchOperation>)Get(service, "SwitchOperations")!);
    }

    /// <summary>
    /// From behind the licence check: what the waiting switch operation does once BackupChannelsMap hands it the backup channel
    /// (settings copied and the channel enabled, the switch and the history record written), and the operation left switched.
    /// </summary>
    private async Task SwitchAsync(ProgramHost host)
    {
        var (kit, operations) = Reserving(host);
        var reporter = kit.ReportersFactory.CreateChannelSettingsReaderWriterReporter(_errors);
        // The reserved channel's current settings are copied to the backup channel with IsEnabled
        // set.
        Assert.True(kit.ChannelSettingsWatcher.TryGetSettings(ReservedChannel, reporter, out var settings));
        Assert.True(await kit.ChannelSettingsReaderWriter.TrySetSettingsAsync(BackupChannel, settings with { IsEnabled = true }, reporter,
            CancellationToken.None));
        // Both server times must be known, because the history record is started from them.
        Assert.True(kit.TimesService.TryGetServerTime(Backup, out var backupTime));
        Assert.True(kit.TimesService.TryGetServerTime(Reserved, out var reservedTime));
        kit.SwitchingRepository.AddSwitching(new(ReservedChannel, BackupChannel, kit.TimesService.GetOwnTime()));
        kit.HistoryWriter.StartReservingRecord(ReservedChannel, BackupChannel, reservedTime, backupTime, kit.TimesService.GetOwnTime());
        // The waiting operation is disposed and replaced by one built for the switched pair, so
        // the service then treats the channel as switched.
        operations[ReservedChannel].Dispose();
        operations[ReservedChannel] = new SwitchOperation(ReservedChannel, BackupChannel, kit);
    }

    /// <summary>
    /// Adds the reserved server and channel index 0 to a history query; the query argument ends
    /// with ? or &amp;.
    /// </summary>
    private static string History(string query) => $"{query}serverId={ReservedId}&c=0";

    [Fact]
    public async Task ReservedChannelAndBackupServer_PutThroughTheEndpoints_AreShownByTheGetEndpoints()
    {
        await using var host = await ProgramHost.StartAsync();
        using var reserved = new StandInVideoServer(host.ListenerPort, ReservedId, "secret");
        using var backup = new StandInVideoServer(host.ListenerPort, BackupId, "secret");
        await ConfigureAsync(host, reserved, backup);

        Assert.Equal([new ReservingChannelDescription(Reserved, "Video server stand-in", 0, "Camera 1", 1)],
            await GetAsync<ReservingChannelDescription[]>(host, "reservingChannels"));
        // Only channel 1, Camera 2, is listed as reservable; channel 0 is already configured.
        Assert.Equal([new ChannelDescription(1, "Camera 2")], await GetAsync<ChannelDescription[]>(host, $"{ReservedId}/reservableChannels"));
        var backupServer = Assert.Single(await GetAsync<ServersListEntry[]>(host, "backupServers"));
        Assert.Equal((Backup, true), (backupServer.Id, backupServer.IsConnected));
        // The second server is now a backup, so none is left backupable.
        Assert.Empty(await GetAsync<ServersListEntry[]>(host, "backupableServers"));
        Assert.Equal([Reserved], (await GetAsync<ServersListEntry[]>(host, "reservableServers")).Select(s => s.Id));
        // Filtering by the title fragment 2 keeps only Camera 2 of the reserved server.
        var filtered = Assert.Single(await GetAsync<FilteredVideoServersTreeItem[]>(host, "filteredReservableServers?channelTitle=2"));
        Assert.Equal(Reserved, filtered.Id);
        Assert.Equal([new ChannelDescription(1, "Camera 2")], filtered.Channels);
        Assert.False(_errors.HasErrors);
    }

    [Fact]
    public async Task DroppedServer_ItsSwitchWaitsForABackupChannelLicence_WhichTheProgramReportsRefused()
    {
        await using var host = await ProgramHost.StartAsync();
        using var reserved = new StandInVideoServer(host.ListenerPort, ReservedId, "secret");
        using var backup = new StandInVideoServer(host.ListenerPort, BackupId, "secret");
        await ConfigureAsync(host, reserved, backup);
        await DropAsync(host, reserved);
        // Gives the switch operation time to ask for a backup channel; it must still be waiting
        // afterwards.
        await Task.Delay(500);

        Assert.False(Reserving(host).Operations[ReservedChannel].WhenAllOperationsCompleted().IsCompleted);
        var license = (await host.Client.GetFromJsonAsync<LicenseInfo>("api/Status/license"))!;
        // The licence allows zero reserved channels and reports errors, which is why the switch
        // never goes on.
        Assert.Equal(0u, license.MaxReservedChannelsCount);
        Assert.NotEmpty(license.Errors);
        // No switch happened, so there is no history record.
        Assert.Empty(await GetAsync<ChannelReservingRecord[]>(host, History($"history/nearby?time={DateTime.Now:s}&")));
    }

    [Fact]
    public async Task Switch_FromBehindTheLicenceCheck_AppliesTheReservedSettingsToAnEnabledBackupChannel_ShownByTheHistory()
    {
        await using var host = await ProgramHost.StartAsync();
        using var reserved = new StandInVideoServer(host.ListenerPort, ReservedId, "secret");
        using var backup = new StandInVideoServer(host.ListenerPort, BackupId, "secret");
        await ConfigureAsync(host, reserved, backup);
        await DropAsync(host, reserved);
        await SwitchAsync(host);

        // The backup is told to use the reserved channel's primary stream, an RTSP address built
        // from the reserved server's id and channel 0.
        Assert.Contains($"rtsp://127.0.0.1:554/{ReservedId}/0", await backup.WaitForAsync("apply channel 0 primary"));
        await backup.WaitForAsync("channel 0 enabled by the back end");
        var records = new ChannelReservingRecord[0];
        // Polls until exactly one record falls in a window from one hour before to one hour after
        // now.
        await Until(async () => (records = await GetAsync<ChannelReservingRecord[]>(host,
            History($"history?start={DateTime.Now.AddHours(-1):s}&end={DateTime.Now.AddHours(1):s}&"))).Length == 1);
        Assert.Equal((ReservedChannel, BackupChannel), (records[0].ReservedChannel, records[0].BackupChannel));
        var nearby = Assert.Single(await GetAsync<ChannelReservingRecord[]>(host, History($"history/nearby?time={DateTime.Now:s}&")));
        Assert.Equal(records[0].ReservedRange.Start, nearby.ReservedRange.Start); // an open record ends at the server's time
        var days = Assert.Single(await GetAsync<DaysOfChannelHistory[]>(host, History("historyDays?")));
        // One day entry, today, for channel 0.
        Assert.Equal((0u, DateTime.Today), (days.ChannelIndex, days.Days.Single()));
        Assert.False(_errors.HasErrors);
    }

    [Fact]
    public async Task ReturnedServer_FreesTheBackupChannel_AndClosesTheRecord()
    {
        await using var host = await ProgramHost.StartAsync();
        using var backup = new StandInVideoServer(host.ListenerPort, BackupId, "secret");
        // The reserved server is disposed once it has dropped, so it stays away until it is
        // started again below.
        using (var reserved = new StandInVideoServer(host.ListenerPort, ReservedId, "secret"))
        {
            await ConfigureAsync(host, reserved, backup);
            await DropAsync(host, reserved);
        }
        await SwitchAsync(host);
        await backup.WaitForAsync("channel 0 enabled by the back end");

        // A new server with the same id connects again, and the backup channel is then disabled.
        using var returned = new StandInVideoServer(host.ListenerPort, ReservedId, "secret");
        await backup.WaitForAsync("channel 0 disabled by the back end");
        var storage = host.Services.GetRequiredService<IChannelsReservingHistoryStorage>();
        IReadOnlyList<ChannelReservingRecord> records = [];
        // Polls the storage until the record's backup range is closed; an end within a day of
        // DateTime.MaxValue is taken as still open.
        await Until(async () => (records = await storage.ReadHistoryAsync(Reporters.CreateRepositoryReporter(_errors), CancellationToken.None))
            .Count == 1 && records[0].BackupRange.End < DateTime.MaxValue.AddDays(-1));
        Assert.True(records[0].ReservedRange.End <= DateTime.Now);
        // After the return, no switching is left in the repository.
        Assert.Empty(Reserving(host).Kit.SwitchingRepository.GetAllReserving());
        Assert.False(_errors.HasErrors);
    }

    /// <summary>The first server configured (not connected), its channel 0 reserved.</summary>
    private async Task ConfigureOfflineAsync(ProgramHost host)
    {
        // The key bytes are arbitrary because no server connects; the reserving channel is still
        // accepted for a configured server that is offline.
        Assert.True(await host.Services.GetRequiredService<IVideoServersConfigurationRepository>().TryAddServerConfigurationAsync(
            new(Reserved, [1, 2, 3], "secret", ReservedId), Reporters.CreateAddConfigurationReporter(Reserved, _errors), CancellationToken.None));
        Assert.Equal(HttpStatusCode.NoContent, (await PutAsync(host, "reservingChannels", new[] { new ReservingChannelConfig(Reserved, 0, 1) })).StatusCode);
    }

    /// <summary>
    /// A refusal must carry exactly one message, as a JSON array of strings.
    /// </summary>
    private static async Task AssertRefusedAsync(HttpResponseMessage response, HttpStatusCode code, string error)
    {
        Assert.Equal(code, response.StatusCode);
        Assert.Equal([error], await response.Content.ReadFromJsonAsync<string[]>());
    }

    [Fact]
    public async Task Configuration_RefusesAServerWithReservedChannelsAsABackup_AndAChannelOfAnUnknownServer()
    {
        await using var host = await ProgramHost.StartAsync();
        await ConfigureOfflineAsync(host);

        // A server with reserving channels cannot be a backup, and the backup list stays empty.
        await AssertRefusedAsync(await PutAsync(host, "backupServers", new[] { Reserved }), HttpStatusCode.BadRequest,
            string.Format(Resource.VideoServerIsReserving, ReservedId));
        Assert.Empty(await GetAsync<ServersListEntry[]>(host, "backupServers"));
        // A channel of a server with no configuration is refused as NotFound.
        await AssertRefusedAsync(await PutAsync(host, "reservingChannels", new[] { new ReservingChannelConfig(Backup, 0, 1) }),
            HttpStatusCode.NotFound, string.Format(Resource.ServerNotFoundTemplate, BackupId));
    }

    [Fact]
    public async Task History_RefusesAMissingChannelsList_AndAServerWhoseTimeIsUnknown()
    {
        await using var host = await ProgramHost.StartAsync();
        await ConfigureOfflineAsync(host);

        // Without the channel index list the query is a BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.GetAsync($"{Api}historyDays?serverId={ReservedId}")).StatusCode);
        // The server has never connected, so its time is unknown and the answer is NotFound.
        await AssertRefusedAsync(await host.Client.GetAsync(Api + History("historyDays?")), HttpStatusCode.NotFound, Resource.ServerNotFound);
    }

    [Fact]
    public async Task NonAdmin_IsRefusedTheConfiguration_AndTheHistoryWithoutArchivePermission_AnonymousEverything()
    {
        await using var host = await ProgramHost.StartAsync();
        await ConfigureOfflineAsync(host);
        // Ivan is added with no roles, so he has no admin rights and no archive permission.
        Assert.NotNull(await host.Services.GetRequiredService<IUsersRepository>().TryAddUserAsync(new UserName("", "ivan"), "pwd", null, null,
            Reporters.CreateCreateOrUpdateUserReporter(null, _errors), CancellationToken.None));
        using var ivan = await host.CreateClientAsync("ivan", "pwd");

        Assert.Equal(HttpStatusCode.Forbidden, (await ivan.GetAsync(Api + "reservingChannels")).StatusCode);
        await AssertRefusedAsync(await ivan.GetAsync(Api + History("historyDays?")), HttpStatusCode.Forbidden, Resource.ForbiddenError);
        // A client with no credentials is refused before any permission check.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Server.CreateClient().GetAsync(Api + History("historyDays?"))).StatusCode);
    }

    [Fact]
    public async Task FeatureOff_TheEndpointsAreRefused_AndNoReservingServiceRuns()
    {
        // With the feature flag off, the endpoints answer Forbidden with a message and no
        // reserving service starter is registered.
        await using var host = await ProgramHost.StartAsync(settings => settings["FeatureManagement"]!["ChannelsReserving"] = false);

        await AssertRefusedAsync(await host.Client.GetAsync(Api + "reservingChannels"), HttpStatusCode.Forbidden, Resource.ForbiddenError);
        Assert.Empty(host.Services.GetServices<IHostedService>().OfType<ChannelsReservingServiceStarter>());
    }
}
