/*
 * Integration tests of the analytics servers watcher, its events source, the events handling
 * service and the handling events dispatcher, run against a separate analytics server process on
 * loopback. Each test gets storage from StorageTests.CreateAsync under its own name and starts a
 * watcher on it, with or without the server's configuration stored beforehand. Every change of the
 * watcher's server list is written into an unbounded channel, and NextChange reads those changes
 * in the order they were raised, so a test can wait for Add or Remove. The process is created with
 * channels 0, 2 and 5 for each test instance, and DisposeAsync stops the watcher before it kills
 * the process.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.App.Services;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization;
using TelreRex.Enterprise.Services.EventsHandling;
using TelreRex.Enterprise.Services.Servers;
using TelreRex.Enterprise.Storage;
using Backend.Tests.Storage;
using Xunit;

namespace Backend.Tests.EventsHandling;

/// <summary>
/// The real ConnectedAnalyticsServersWatcher, AnalyticsServerEventsSource, EventsHandlingService and HandlingEventsDispatcher against the
/// stand-in analytics server over loopback, storage on PostgreSQL. The Guardant stand-in refuses the licence, so EventsHandlingService
/// drops every event; the dispatcher is fed by a subscription of the test's own: the code that runs behind the licence check.
/// </summary>
public sealed class AnalyticsEventsTests : IAsyncLifetime
{
    /// <summary>
    /// The process is started with this password, so stored configurations and connect calls use it
    /// to log in; the wrong-password test passes a different literal.
    /// </summary>
    private const string Password = "analytics pwd";
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// The web API reporters read an HTTP context through the accessor, so a bare
    /// DefaultHttpContext is supplied.
    /// </summary>
    private static readonly WebApiReportersFactory<AnalyticsEventsTests> Reporters =
        new(NullLoggerFactory.Instance, new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
    private static readonly HandlingEventsReportersFactory HandlingReporters = new(NullLoggerFactory.Instance);

    /// <summary>
    /// The channel indexes are passed as text; the tests later read them back from the watcher as
    /// 0, 2 and 5.
    /// </summary>
    private readonly AnalyticsServerProcess _server = new(Password, "0,2,5");
    /// <summary>
    /// Unbounded, so TryWrite in the event handler always succeeds and no change raised between two
    /// NextChange calls is lost.
    /// </summary>
    private readonly Channel<ServersListChangedArgs<ServerIdentity<AnalyticsServerId>>> _changes = Channel.CreateUnbounded<ServersListChangedArgs<ServerIdentity<AnalyticsServerId>>>();
    /// <summary>
    /// Assigned by StartWatcherAsync; it stays null when a test starts no watcher, and DisposeAsync
    /// then only kills the process.
    /// </summary>
    private ConnectedAnalyticsServersWatcher? _watcher;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_watcher != null)
            await _watcher.StopAsync(Ct);
        _server.Dispose();
    }

    /// <summary>
    /// CallerMemberName passes the calling test's name to StorageTests.CreateAsync. When configured
    /// is true, the server's address and password are stored before the watcher starts, so it
    /// connects without being asked and raises Add; when it is false, nothing connects until
    /// TryConnectAsync.
    /// </summary>
    private async Task<(StorageService Storage, ConnectedAnalyticsServersWatcher Watcher)> StartWatcherAsync(bool configured,
        [CallerMemberName] string test = "")
    {
        var (storage, _) = await StorageTests.CreateAsync(test);
        if (configured)
            Assert.True(await storage.TryAddServerConfigurationAsync(new AnalyticsServerConfiguration(_server.Id, _server.Address, Password, null),
                Reporters.CreateAddConfigurationReporter(_server.Id, new ErrorsList()), Ct));
        var reporters = ServiceReportersFactory<AnalyticsEventsTests>.Create(NullLoggerFactory.Instance);
        // The watcher's clock is the local time, and its JWT factory takes key bytes from the
        // cryptographic random generator; the first test expects a 32-byte key.
        _watcher = new(storage, () => DateTime.Now, JwtFactory.Create((n, _) => RandomNumberGenerator.GetBytes(n), reporters), reporters);
        // The handler is attached before StartAsync, so a change raised while the watcher starts
        // is still captured.
        _watcher.ServersListChanged += (_, args) => _changes.Writer.TryWrite(args);
        await _watcher.StartAsync(Ct);
        return (storage, _watcher);
    }

    /// <summary>
    /// Waits up to the given number of seconds for the next change; a timeout throws and fails the
    /// test, and the change's action and server id must match.
    /// </summary>
    private async Task NextChange(ServersListChangedAction action, int seconds = 20)
    {
        var change = await _changes.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(seconds));
        Assert.Equal((action, _server.Id), (change.Action, change.Server.ServerId));
    }

    [Fact]
    public async Task AServerAtALocalAddress_IsConnected_AndItsChannelsRead()
    {
        var (_, watcher) = await StartWatcherAsync(configured: false);
        var errors = new ErrorsList();

        // Connecting by address, with no stored configuration; the answer describes the server by
        // the id and name the process was started with.
        var server = await watcher.TryConnectAsync(_server.Address, Password, Reporters.CreateConnectAnalyticsServerReporter(_server.Address, errors),
            errors.GetErrors, Ct);

        Assert.Equal(new AnalyticsServerDescription(_server.Id, _server.Address, "Hall analytics"), server);
        await NextChange(ServersListChangedAction.Add);
        // The snapshot then holds exactly the server just connected.
        Assert.Equal([server], watcher.GetSnapshot());
        Assert.True(watcher.TryGetServerInfo(_server.Id, out var info));
        Assert.Equal([0u, 2, 5], info.ChannelsIndexes);
        Assert.Equal("Analytics channel 5", watcher.TitlesCache.GetChannelTitle(new(_server.Id, 5)));
        Assert.True(watcher.TryGetKey(_server.Id, out var key) && key.Length == 32);
        Assert.False(errors.HasErrors);
    }

    [Fact]
    public async Task AWrongPassword_IsReported()
    {
        var (_, watcher) = await StartWatcherAsync(configured: false);
        var errors = new ErrorsList();

        // A refused login gives null, a single error that mentions it, and an empty snapshot.
        Assert.Null(await watcher.TryConnectAsync(_server.Address, "wrong", Reporters.CreateConnectAnalyticsServerReporter(_server.Address, errors),
            errors.GetErrors, Ct));

        Assert.Contains("wrong login or password", Assert.Single(errors.GetErrors()));
        Assert.Empty(watcher.GetSnapshot());
    }

    [Fact]
    public async Task AStoppedServer_IsReportedDisconnected()
    {
        // The stop command halts the process, and the watcher notices only at its next status
        // poll, which is why Remove gets 75 s.
        var (_, watcher) = await StartWatcherAsync(configured: true);
        await NextChange(ServersListChangedAction.Add);

        await _server.Command("stop", "STOPPED");

        await NextChange(ServersListChangedAction.Remove, seconds: 75); // the status is polled every 30 s
        Assert.Empty(watcher.GetSnapshot());
        string? error = null; // first the failed status check, then the failed reconnection (with the address)
        // Polls every 100 ms, at most 300 times (30 s), until the last error names the server's
        // address.
        for (var i = 0; i < 300 && !(watcher.TryGetLastError(_server.Id, out error) && error.Contains(_server.Address.ToString())); i++)
            await Task.Delay(100);
        Assert.Contains(_server.Address.ToString(), error);
    }

    [Fact]
    public async Task TheEventsSource_AppliesANewSubscription_AndReconnectsWhenTheStreamDrops()
    {
        var (_, watcher) = await StartWatcherAsync(configured: true);
        await NextChange(ServersListChangedAction.Add);
        // Events from the source land in an unbounded channel, so the test can await each one with
        // a timeout.
        var events = Channel.CreateUnbounded<AnalyticsEvent<AnalyticsServerId>>();
        var request = new EventsSubscribeRequest();
        request.Add(2, new("motion"));
        using var source = watcher.SubscribeForEvents(_server.Id, request, HandlingReporters.CreateEventsSourceLogger(_server.Id));
        source.NewEvent += e => events.Writer.TryWrite(e);
        // The process logs each opened stream ending with its subscription as channel and kind,
        // here 2: motion.
        Assert.EndsWith("2: motion", await _server.WaitFor("STREAM OPEN"));

        var changed = new EventsSubscribeRequest();
        changed.Add(5, new("line"));
        // Applying another request changes the open subscription, and the process reports the
        // update ending with 5: line.
        source.Apply(changed);
        Assert.EndsWith("5: line", await _server.WaitFor("STREAM UPDATED"));
        // The emit answer counts the streams that got the event; one here, this source's.
        Assert.EndsWith("subscribers=1", await _server.Command("event 5 line crossed", "EMITTED"));
        var e = await events.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        // The event carries a channel id made of the server id and index 5, its kind, and the text
        // after the kind as its arguments.
        Assert.Equal((new ChannelId<AnalyticsServerId>(_server.Id, 5), new AnalyticsEventKind("line"), "crossed"), (e.ChannelId, e.EventKind, e.EventArgs));

        // After the process drops the stream, the source opens it again with the last applied
        // subscription (5: line, not 2: motion), and events arrive again.
        await _server.Command("drop", "STREAM CLOSED");
        Assert.EndsWith("5: line", await _server.WaitFor("STREAM OPEN"));
        await _server.Command("event 5 line again", "EMITTED");
        Assert.Equal("again", (await events.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).EventArgs);
    }

    [Fact]
    public async Task AnEventOnATriggersChannel_BecomesActiveForTheRoleEntrysOperators_IsEscalatedAfterItsTime_AndItsHistoryWritten()
    {
        // Two operators, each alone in his own role. The first role entry's third time is 2 s and
        // all others are an hour, so the High-severity event gets EscalateTime 2 s and moves from
        // the first entry to the second after 2 s.
        var (storage, watcher) = await StartWatcherAsync(configured: true);
        await NextChange(ServersListChangedAction.Add);
        var errors = new ErrorsList();
        async Task<(UserIdentity, RoleId)> AddOperatorAsync(string name)
        {
            var user = (await storage.TryAddUserAsync(new UserName("", name), "pwd", null, null, Reporters.CreateCreateOrUpdateUserReporter(null, errors), Ct))!;
            var role = (await storage.TryAddRoleAsync(name + "s", Reporters.CreateCreateOrUpdateRoleReporter(null, errors), Ct))!;
            Assert.True(await storage.TryUpdateRoleRelationsAsync(role.Id, new(null, [user.UserIdentity.Id]), Reporters.CreateRoleOperationReporter(role.Id, errors), Ct));
            return (user.UserIdentity, role.Id);
        }
        var ((first, firstLine), (second, secondLine)) = (await AddOperatorAsync("guard"), await AddOperatorAsync("chief"));
        var group = (await storage.TryAddGroupAsync("Hall", Reporters.CreateAddConfigGroupOperationReporter(errors), Ct))!.Id;
        var hour = TimeSpan.FromHours(1);
        await storage.TryAddRoleToGroupAsync(new(group, firstLine, new(hour, hour, TimeSpan.FromSeconds(2), hour)), Reporters.CreateAddRoleEntryReporter(group, firstLine, errors), Ct);
        await storage.TryAddRoleToGroupAsync(new(group, secondLine, new(hour, hour, hour, hour)), Reporters.CreateAddRoleEntryReporter(group, secondLine, errors), Ct);
        // The trigger watches channel 2 for kind motion, with an empty expression, severity High,
        // a zero TimeSpan and no to-do list.
        var trigger = (await storage.TryAddTriggerToGroupAsync(group, new("Motion", [new ChannelId<AnalyticsServerId>(_server.Id, 2)], new("motion"), "",
            HandlingEventSeverity.High, TimeSpan.Zero, null), Reporters.CreateAddTriggerReporter(group, errors), Ct))!;
        Assert.False(errors.HasErrors);

        // The service opens its own stream (STREAM OPEN with 2: motion), but its history stays
        // empty, as the later assert on service.GetHistoryFor shows.
        var service = new EventsHandlingService(storage, storage, storage, storage, storage, watcher, watcher.TimesService, watcher.TitlesCache,
            HandlingReporters, 100);
        await service.StartAsync(Ct);
        Assert.EndsWith("2: motion", await _server.WaitFor("STREAM OPEN"));
        var config = await storage.TryGetEventsHandlingConfigAsync(HandlingReporters.CreateRepositoryReporter(), Ct);
        // A second dispatcher, built from the stored configuration with the watcher's times
        // service and titles, takes its events from this test's own subscription.
        await using var dispatcher = await HandlingEventsDispatcher.CreateNewAsync(config!, watcher.TimesService, storage, storage, storage,
            watcher.TitlesCache, 100, HandlingReporters, Ct);
        var request = new EventsSubscribeRequest();
        request.Add(2, new("motion"));
        using var source = watcher.SubscribeForEvents(_server.Id, request, HandlingReporters.CreateEventsSourceLogger(_server.Id));
        source.NewEvent += dispatcher.OnNewEvent;
        await _server.WaitFor("STREAM OPEN");
        await using var firstEvents = dispatcher.StreamNewEventsFor(first.Id, Ct).GetAsyncEnumerator();
        await using var secondEvents = dispatcher.StreamNewEventsFor(second.Id, Ct).GetAsyncEnumerator();
        await using var firstNotifications = dispatcher.StreamNotificationsFor(first.Id, Ct).GetAsyncEnumerator();
        // All three MoveNextAsync calls start before the event is emitted, so none can miss it;
        // subscribers=2 counts the service's stream and this test's.
        var (firstNext, secondNext, firstNotified) = (firstEvents.MoveNextAsync().AsTask(), secondEvents.MoveNextAsync().AsTask(),
            firstNotifications.MoveNextAsync().AsTask());

        Assert.EndsWith("subscribers=2", await _server.Command("event 2 motion {\"speed\":3}", "EMITTED"));

        // Only the first operator receives and keeps the new event; the second has nothing until
        // the escalation.
        Assert.True(await firstNext.WaitAsync(TimeSpan.FromSeconds(10)));
        var @event = firstEvents.Current;
        Assert.Equal((new SourceDescription(_server.Id, 2, "Analytics channel 2"), new TriggerIdentity(trigger.Id, "Motion"), TimeSpan.FromSeconds(2)),
            (@event.Source, @event.Trigger, @event.EscalateTime));
        Assert.Equal([@event.Id], dispatcher.GetHistoryFor(first.Id, 10).Select(e => e.Id));
        Assert.Empty(dispatcher.GetHistoryFor(second.Id, 10));
        Assert.Empty(service.GetHistoryFor(first.Id, 10)); // the licence check dropped the service's own copy

        // After the 2 s escalation, the second operator gets the same event id and the first
        // operator gets an EventEscalated notification.
        Assert.True(await secondNext.WaitAsync(TimeSpan.FromSeconds(10)), "escalated to the next role entry");
        Assert.Equal(@event.Id, secondEvents.Current.Id);
        Assert.True(await firstNotified.WaitAsync(TimeSpan.FromSeconds(1)));
        Assert.IsType<EventEscalated>(firstNotifications.Current);
        Assert.Equal([@event.Id], dispatcher.GetHistoryFor(second.Id, 10).Select(e => e.Id));

        using var reporter = HandlingReporters.CreateEventsHandlingReporter(@event.Id, first.Id, errors);
        // Capturing and then handling the event takes it out of the second operator's history.
        Assert.True(dispatcher.CaptureEvent(@event.Id, first, reporter));
        Assert.True(dispatcher.SetEventHandled(@event.Id, first with { UserName = new("", "renamed guard") }, "checked", reporter)); // known by his id
        Assert.Empty(dispatcher.GetHistoryFor(second.Id, 10));
        HandlingEventHistory<AnalyticsServerId>? history = null;
        // The history is written asynchronously, so storage is polled every 100 ms, at most 50
        // times (5 s), until it holds three actions: escalated, captured and handled, in that
        // order.
        for (var i = 0; i < 50 && history?.Actions.Count is not 3; i++, await Task.Delay(100))
            history = (HandlingEventHistory<AnalyticsServerId>?)await storage.TryGetEvent(@event.Id, Reporters.CreateEventsHandlingHistoryReporter(errors), Ct);
        Assert.Equal((new ChannelId<AnalyticsServerId>(_server.Id, 2), new AnalyticsEventKind("motion"), "{\"speed\":3}", new TriggerIdentity(trigger.Id, "Motion")),
            (history!.ChannelId, history.EventKind, history.EventArgs, history.Trigger));
        Assert.Equal([typeof(EventEscalatedAction), typeof(EventCapturedAction), typeof(EventHandledAction)], history.Actions.Select(a => a.GetType()));
        Assert.False(errors.HasErrors);
        await service.StopAsync(Ct);
    }
}
