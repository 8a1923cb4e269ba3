/*
 * Tests the events-handling storage. It covers the configuration of groups, role entries with
 * escalate times, triggers and to-do lists, then the history of handled events with its filters,
 * and finally removal of records older than the archive depth and of records of a removed server.
 * AddTriggerAsync and AddEventAsync are the shared setup: a "Hall" group with a motion trigger on
 * channel 2 of Analytics, and an event on that channel at a given time. Errors go to an
 * ErrorsList, and failures are checked through the status they leave, 400 or 404.
 */
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage;
using Xunit;

namespace Backend.Tests.Storage;

public partial class StorageTests
{
    /// <summary>
    /// One analytics server id shared by the tests and helpers of the class.
    /// </summary>
    private static readonly AnalyticsServerId Analytics = new(Guid.NewGuid());

    [Fact]
    public async Task EventsHandlingConfiguration_GroupsRoleEntriesTriggersAndToDoLists()
    {
        var (storage, _) = await CreateAsync();
        var errors = new ErrorsList();
        var group = await storage.TryAddGroupAsync("Hall", Reporters.CreateAddConfigGroupOperationReporter(errors), Ct);
        // A second group with the name "Hall" is refused with null.
        Assert.Null(await storage.TryAddGroupAsync("Hall", Reporters.CreateAddConfigGroupOperationReporter(errors), Ct));
        Assert.Equal(400, Status(errors)); // the reporters of events handling answer a taken name with 400
        var groupId = group!.Id;
        // errors is replaced with a fresh list, so the refusal above does not fail the later
        // HasErrors check.
        var groupReporter = Reporters.CreateConfigGroupOperationReporter(groupId, errors = new ErrorsList());
        Assert.Equal(new ConfigGroupIdentity(groupId, "Main hall"), await storage.TryUpdateGroupAsync(groupId, "Main hall", groupReporter, Ct));
        Assert.Equal([new ConfigGroupIdentity(groupId, "Main hall")], await storage.TryGetGroupsNamesAsync(groupReporter, Ct));

        var (role1, role2) = (new RoleId(Guid.NewGuid()), new RoleId(Guid.NewGuid()));
        var times = new EscalateTimes(TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(1));
        Assert.NotNull(await storage.TryAddRoleToGroupAsync(new(groupId, role1, times), Reporters.CreateAddRoleEntryReporter(groupId, role1, errors), Ct));
        Assert.NotNull(await storage.TryAddRoleToGroupAsync(new(groupId, role2, times), Reporters.CreateAddRoleEntryReporter(groupId, role2, errors), Ct));
        // Only the first escalate time (Low) changes, to 9 min; the nulls leave the other three at
        // 3, 2 and 1 min, as the next assertion checks.
        var entry = await storage.TryUpdateRoleInGroupAsync(new(groupId, role2, 0, new UpdateEscalateTimesRequest(TimeSpan.FromMinutes(9), null, null, null)),
            Reporters.CreateRoleEntryOperationReporter(groupId, role2, errors), Ct);
        Assert.Equal(new RoleEntry(role2, 0, times with { Low = TimeSpan.FromMinutes(9) }), entry);
        Assert.Equal([role2, role1], (await storage.TryGetGroupRolesAsync(groupId, groupReporter, Ct))!.Select(r => r.RoleId));

        var toDo = await storage.TryAddToDoListAsync("Check", ["look", "call"], Reporters.CreateToDoListWriteOperationReporter(null, errors), Ct);
        // A null name keeps "Check", while the actions are replaced as a whole.
        Assert.Equal(["look", "ring"], (await storage.TryUpdateToDoListAsync(toDo!.Id, null, ["look", "ring"],
            Reporters.CreateToDoListWriteOperationReporter(toDo.Id, errors), Ct))!.Actions);
        Assert.Equal([new ToDoListIdentity(toDo.Id, "Check")], await storage.TryGetToDoListsNamesAsync(groupReporter, Ct));

        var trigger = await storage.TryAddTriggerToGroupAsync(groupId, new("Motion", [new ChannelId<AnalyticsServerId>(Analytics, 2)],
            new AnalyticsEventKind("motion"), "x > 1", HandlingEventSeverity.High, TimeSpan.FromSeconds(30), toDo.Id),
            Reporters.CreateAddTriggerReporter(groupId, errors), Ct);
        var triggerReporter = Reporters.CreateTriggerOperationReporter(groupId, trigger!.Id, errors);
        // The nulls keep the event kind, the delay and the to-do list; the assertion compares the
        // result with the original trigger, changing only name, channels, expression and severity.
        var updated = await storage.TryUpdateTriggerAsync(trigger.Id, new("Motion 2", [new ChannelId<AnalyticsServerId>(Analytics, 3)], null, "x > 2",
            HandlingEventSeverity.Critical, null, null), triggerReporter, Ct);
        Assert.Equal(trigger with { Name = "Motion 2", Channels = updated!.Channels, Expression = "x > 2", Severity = HandlingEventSeverity.Critical }, updated);
        Assert.Equal([3u], updated.Channels.Select(c => c.Index));
        Assert.Equal(updated.Name, (await storage.TryGetGroupTriggerAsync(trigger.Id, triggerReporter, Ct))!.Name);
        Assert.Equal([new TriggerIdentity(trigger.Id, "Motion 2")], await storage.TryGetAllTriggersAsync(groupReporter, Ct));
        var config = Assert.Single((await storage.TryGetEventsHandlingConfigAsync(groupReporter, Ct))!.Groups);
        Assert.Equal((2, "Motion 2"), (config.Roles.Count, Assert.Single(config.Triggers).Name));
        Assert.False(errors.HasErrors);

        // Removing the to-do list fails while the trigger still uses it, and adding role1 again
        // also fails, which makes two errors.
        Assert.False(await storage.TryRemoveToDoListAsync(toDo.Id, Reporters.CreateRemoveToDoListReporter(toDo.Id, errors), Ct));
        Assert.Null(await storage.TryAddRoleToGroupAsync(new(groupId, role1, times), Reporters.CreateAddRoleEntryReporter(groupId, role1, errors), Ct));
        Assert.Equal(2, errors.GetErrors().Count);

        var removed = Reporters.CreateConfigGroupOperationReporter(groupId, errors = new ErrorsList());
        Assert.True(await storage.TryRemoveRoleFromGroupAsync(groupId, role1, Reporters.CreateRoleEntryOperationReporter(groupId, role1, errors), Ct));
        Assert.True(await storage.TryRemoveAnalyticsTriggerFromGroupAsync(groupId, trigger.Id, triggerReporter, Ct));
        // Removing the role and the trigger marks them, and ProcessMarkedAsRemoved completes the
        // removal. After that the trigger list is empty and the to-do list can be removed.
        await storage.ProcessMarkedAsRemoved(removed, Ct);
        Assert.Empty((await storage.TryGetAllTriggersAsync(removed, Ct))!);
        Assert.True(await storage.TryRemoveToDoListAsync(toDo.Id, Reporters.CreateRemoveToDoListReporter(toDo.Id, errors), Ct));
        Assert.True(await storage.TryRemoveGroupAsync(groupId, removed, Ct));
        Assert.False(errors.HasErrors);
        // Reading the removed group returns null and reports 404.
        Assert.Null(await storage.TryGetGroupAsync(groupId, removed, Ct));
        Assert.Equal(404, Status(errors));
    }
}

public partial class StorageTests
{
    /// <summary>
    /// Creates the "Hall" group and one motion trigger on channel 2 with an empty expression, zero
    /// delay and no to-do list. A second call on the same storage would hit the taken group name,
    /// so each test calls it once.
    /// </summary>
    private static async Task<AnalyticsEventTrigger> AddTriggerAsync(StorageService storage, ErrorsList errors)
    {
        var group = await storage.TryAddGroupAsync("Hall", Reporters.CreateAddConfigGroupOperationReporter(errors), Ct);
        return (await storage.TryAddTriggerToGroupAsync(group!.Id, new("Motion", [new ChannelId<AnalyticsServerId>(Analytics, 2)],
            new AnalyticsEventKind("motion"), "", HandlingEventSeverity.High, TimeSpan.Zero, null), Reporters.CreateAddTriggerReporter(group.Id, errors), Ct))!;
    }

    /// <summary>
    /// Adds an event for the trigger on channel 2 of Analytics at time, using the one-minute span
    /// and the "Door" text.
    /// </summary>
    private static Task<EventFullDescription?> AddEventAsync(StorageService storage, Trigger trigger, DateTime time, ErrorsList errors) =>
        storage.TryAddEvent(time, new AnalyticsEvent<AnalyticsServerId>(new(Guid.NewGuid()), new("motion"), "{}", new(Analytics, 2), time),
            trigger, TimeSpan.FromMinutes(1), "Door", Reporters.CreateRepositoryReporter(errors), Ct);

    [Fact]
    public async Task EventsHandlingHistory_WriteAndSearch()
    {
        var (storage, _) = await CreateAsync();
        var errors = new ErrorsList();
        var repository = Reporters.CreateRepositoryReporter(errors);
        var trigger = await AddTriggerAsync(storage, errors);
        var @operator = new UserIdentity(new UserId(Guid.NewGuid()), new UserName("", "ivan"));

        var first = await AddEventAsync(storage, trigger, Now, errors);
        var second = await AddEventAsync(storage, trigger, Now.AddMinutes(1), errors);
        // The first event is captured and then handled as a false alarm by the operator; the
        // second is only escalated.
        Assert.True(await storage.TryAddNotification(new EventCaptured(first!, Now.AddSeconds(1), @operator), repository, Ct));
        Assert.True(await storage.TryAddNotification(new EventHandled(first!, Now.AddSeconds(2), @operator, "false alarm"), repository, Ct));
        Assert.True(await storage.TryAddNotification(new EventEscalated(second!, Now.AddMinutes(2)), repository, Ct));

        var history = Assert.IsType<HandlingEventHistory<AnalyticsServerId>>(await storage.TryGetEvent(first!.Id,
            Reporters.CreateEventsHandlingHistoryReporter(errors), Ct));
        Assert.Equal((new ChannelId<AnalyticsServerId>(Analytics, 2), new TriggerIdentity(trigger.Id, "Motion"), Now),
            (history.ChannelId, history.Trigger, history.TimeStamp));
        Assert.Equal([new EventCapturedAction(Now.AddSeconds(1), @operator.Id), new EventHandledAction(Now.AddSeconds(2), @operator.Id, "false alarm")],
            history.Actions);

        async Task<IEnumerable<HandlingEventId>> Search(Action<IHandlingEventsFilterBuilder> filter) =>
            (await storage.TryGetHistoryAsync(filter, Reporters.CreateQueryBuilderReporter(errors), Ct))!.Select(h => h.Id);
        // The searches are: by trigger, giving both events; by operator and message "alarm",
        // giving the first; by escalated or released, giving the second; and from Now + 30 s,
        // giving only the second, which is at Now + 1 min.
        Assert.Equal([first.Id, second!.Id], await Search(f => f.FilterByTrigger([trigger.Id])));
        Assert.Equal([first.Id], await Search(f => f.FilterByOperator(@operator.Id).FilterByMessage("alarm")));
        Assert.Equal([second.Id], await Search(f => f.FilterByAction(a => a.IncludeEscalated().IncludeReleased())));
        Assert.Equal([second.Id], await Search(f => f.FilterByStart(Now.AddSeconds(30)).FilterByEnd(Now.AddHours(1))));
        // Initial history limited to one entry gives the second, later event.
        Assert.Equal([second.Id], (await storage.TryGetInitialHistoryAsync(1, repository, Ct))!.Select(h => h.Id));
        Assert.False(errors.HasErrors);

        // An unknown event id gives null and reports 404.
        Assert.Null(await storage.TryGetEvent(new HandlingEventId(Guid.NewGuid()), Reporters.CreateEventsHandlingHistoryReporter(errors), Ct));
        Assert.Equal(404, Status(errors));
    }

    [Fact]
    public async Task RecordsOlderThanTheArchiveDepth_AndRecordsOfARemovedServer_AreRemoved()
    {
        var (storage, _) = await CreateAsync();
        var errors = new ErrorsList();
        var repository = Reporters.CreateRepositoryReporter(errors);
        var trigger = await AddTriggerAsync(storage, errors);
        IUserActionsRepository actions = storage;
        IEventsHandlingHistoryStorage events = storage;
        actions.UpdateSettings(TimeSpan.FromDays(1));
        events.UpdateSettings(TimeSpan.FromDays(1));

        // Cuts the current time to the whole hour, for example 14:37 gives 14:00 today.
        var now = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
        foreach (var time in new[] { now.AddDays(-2), now.AddHours(-1) })
        {
            await AddEventAsync(storage, trigger, time, errors);
            await actions.WriteAsync(new UserLoggedInAction(time, Video1, null, "ivan", "pc"), Reporters.CreateCommonReporter(errors), Ct);
        }
        await actions.WriteAsync(new UserLoggedInAction(now, Video2, null, "petr", "pc"), Reporters.CreateCommonReporter(errors), Ct);

        // the enterprise time of a user action is the time of writing: this one is written, and then two days old
        await events.RemoveOutdated(now, repository, Ct);
        // All three actions were written moments ago, which is more than a day before now + 2
        // days, so all are removed.
        await actions.RemoveOutdated(now.AddDays(2), repository, Ct);
        Assert.Equal([now.AddHours(-1)], (await storage.TryGetInitialHistoryAsync(10, repository, Ct))!.Select(h => h.TimeStamp));
        Assert.Empty(await actions.GetAllAsync(_ => { }, Reporters.CreateQueryBuilderReporter(errors), Ct));

        await actions.WriteAsync(new UserLoggedInAction(now, Video2, null, "petr", "pc"), Reporters.CreateCommonReporter(errors), Ct);
        // Removing by server deletes the remaining event of Analytics and the re-written action of
        // Video2, leaving both histories empty.
        await events.RemoveByServer(Analytics, repository, Ct);
        await actions.RemoveByServer(Video2, repository, Ct);
        Assert.Empty((await storage.TryGetInitialHistoryAsync(10, repository, Ct))!);
        Assert.Empty(await actions.GetAllAsync(_ => { }, Reporters.CreateQueryBuilderReporter(errors), Ct));
        Assert.False(errors.HasErrors);
    }
}
