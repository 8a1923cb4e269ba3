/*
 * Adds to StorageTests a test that writes user actions of different kinds through
 * IUserActionsRepository and checks how the filter builder narrows GetAllAsync. It filters by
 * server, user, time bounds, channels, archive or log time ranges, and combinations of action
 * kinds.
 */
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using Xunit;

namespace Backend.Tests.Storage;

public partial class StorageTests
{
    /// <summary>
    /// A fixed time, so every action time and range below is an exact offset from it.
    /// </summary>
    private static readonly DateTime Now = new(2024, 5, 6, 12, 0, 0);

    [Fact]
    public async Task UserActions_WriteAndFilteredSearch()
    {
        var (storage, _) = await CreateAsync();
        IUserActionsRepository actions = storage;
        var errors = new ErrorsList();
        var reporter = Reporters.CreateCommonReporter(errors);
        var userId = new UserId(Guid.NewGuid());
        actions.UpdateSettings(TimeSpan.FromDays(30));

        await actions.WriteAsync(new UserLoggedInAction(Now, Video1, userId, "ivan", "pc1"), reporter, Ct);
        await actions.WriteAsync(new UserFailedToLoginAction(Now, Video2, null, "petr", "pc2"), reporter, Ct);
        await actions.WriteAsync(new UserWatchedChannelsInRealtimeAction(Now.AddMinutes(1), Video1, userId, "ivan", "pc1",
            [new(3, true), new(4, false)]), reporter, Ct);
        await actions.WriteAsync(new UserWatchedChannelsInArchiveAction(Now.AddMinutes(2), Video1, userId, "ivan", "pc1",
            new TimeRange(Now.AddHours(-2), Now.AddHours(-1)), [new(5, false)]), reporter, Ct);
        await actions.WriteAsync(new UserSwitchedOutPinAction(Now.AddMinutes(3), Video1, userId, "ivan", "pc1", 2, 1, true), reporter, Ct);
        await actions.WriteAsync(new UserTookSnapshotAction(Now.AddMinutes(4), Video1, userId, "ivan", "pc1", 3, Now, "door"), reporter, Ct);

        // Each search gets its own query builder reporter, but all of them write into the same
        // errors list that is checked at the end.
        async Task<IReadOnlyList<UserAction>> Search(Action<IUserActionsFilterBuilder> filter) =>
            await actions.GetAllAsync(filter, Reporters.CreateQueryBuilderReporter(errors), Ct);

        Assert.Equal(6, (await Search(_ => { })).Count);
        Assert.Equal(["petr"], (await Search(f => f.FilterByServer(Video2))).Select(a => a.UserName));
        // The count is five, not six, because the failed login was written with a null user id.
        Assert.Equal(5, (await Search(f => f.FilterByUser(userId))).Count);
        // The actions at Now plus 1 and plus 2 minutes both match, so the start and end bounds
        // include their endpoints.
        Assert.Equal(2, (await Search(f => f.FilterByStart(Now.AddMinutes(1)).FilterByEnd(Now.AddMinutes(2)))).Count);
        // Channel 4 is one of the two channels in the stored action, so sharing a single channel
        // is enough to match; channel 7 is in no action and gives an empty result.
        var watched = Assert.IsType<UserWatchedChannelsInRealtimeAction>(Assert.Single(await Search(f => f.IncludeRealtimeWatching(Video1, [4]))));
        Assert.Equal([new(3, true), new(4, false)], watched.Channels);
        Assert.Empty(await Search(f => f.IncludeRealtimeWatching(Video1, [7])));
        // The stored range of -2h to -1h and the searched range of -3h to -1.5h only partly
        // overlap, and that overlap is enough to match.
        Assert.Single(await Search(f => f.IncludeArchiveWatching(Video1, [5], new TimeRange(Now.AddHours(-3), Now.AddHours(-1.5)))));
        // The included kinds combine as alternatives: one login, one failed login and one pin
        // switch make 3.
        Assert.Equal(3, (await Search(f => f.IncludeLogins().IncludeLoginFails().IncludePinsSwitching(Video1, 2, 1, null))).Count);
        Assert.Equal("door", Assert.IsType<UserTookSnapshotAction>(Assert.Single(await Search(f => f.IncludeSnapshoots(Video1, [3],
            new TimeRange(Now.AddMinutes(-1), Now.AddMinutes(1)))))).Description);
        // an archive session and a log request that began before the searched range and ended after it
        var inside = new TimeRange(Now.AddHours(-1.75), Now.AddHours(-1.25));
        Assert.Single(await Search(f => f.IncludeArchiveWatching(Video1, [5], inside)));
        // This action is written only now, so the count of six above stays true.
        await actions.WriteAsync(new UserGotServersLogAction(Now.AddMinutes(5), Video1, userId, "ivan", "pc1",
            new TimeRange(Now.AddHours(-2), Now.AddHours(-1))), reporter, Ct);
        Assert.Single(await Search(f => f.IncludeLogsRequests(Video1, inside)));
        Assert.False(errors.HasErrors);
    }
}
