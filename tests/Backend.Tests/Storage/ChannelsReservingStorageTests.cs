/*
 * Checks the storage side of channel reserving: which video servers are backup, reservable or
 * backupable, which channels are reserved, the current replacement state, and the reserving
 * history. The history part covers open and closed records, nearby and per-day queries, trimming
 * and removal with the backup server. Video1, Video2 and Video3 are configured first, and Video3
 * becomes the backup server.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Localization;
using Xunit;

namespace Backend.Tests.Storage;

public partial class StorageTests
{
    [Fact]
    public async Task ChannelsReserving_ConfigurationStateAndHistory()
    {
        var (storage, _) = await CreateAsync();
        var errors = new ErrorsList();
        var repository = Reporters.CreateRepositoryReporter(errors);
        foreach (var server in new[] { Video1, Video2, Video3 })
            await ((IVideoServersConfigurationRepository)storage).TryAddServerConfigurationAsync(new(server, [1], "pwd", $"{server}"),
                Reporters.CreateAddConfigurationReporter(server, errors), Ct);

        IReadOnlyList<VideoServerId>? backups = null;
        storage.BackupServersChanged += servers => backups = servers;
        await storage.UpdateBackupVideoServers([Video3], Reporters.CreateChannelReservingConfigReporter(errors), Ct);
        Assert.Equal([Video3], backups);
        Assert.Equal([Video3], (await storage.GetBackupVideoServersAsync(repository, Ct)).Select(s => s.ServerId));
        // A backup server is not reservable, so only Video1 and Video2 remain.
        Assert.Equal([Video2, Video1], (await storage.GetReservableVideoServersAsync(repository, Ct)).Select(s => s.ServerId).OrderBy(s => s.InternalId));

        ReservingChannelDescription[] reserving = [new(new(Video1, 0), 1), new(new(Video1, 1), 2)];
        await storage.UpdateReservingChannelsDescriptionsAsync(reserving, Reporters.CreateServersOperationReporter<VideoServerId>(errors), Ct);
        Assert.Equal(reserving, (await storage.GetReservingChannelsDescriptionsAsync(repository, Ct)).OrderBy(d => d.Channel.Index));
        Assert.Equal(2, (await storage.GetReservingChannelsDescriptionsAsync(Video1, repository, Ct)).Count);
        // Once Video1 has reserved channels, only Video2 is backupable: Video3 is already a backup
        // server and Video1 is reserved.
        Assert.Equal([Video2], (await storage.GetBackupableVideoServersAsync(repository, Ct)).Select(s => s.ServerId));
        Assert.False(errors.HasErrors);
        // Making Video1, which has reserved channels, a backup server is expected to be reported
        // as an error.
        await storage.UpdateBackupVideoServers([Video1, Video3], Reporters.CreateChannelReservingConfigReporter(errors), Ct);
        Assert.True(errors.HasErrors);

        ChannelReplacement[] state = [new(new(Video1, 0), new(Video3, 0), Now)];
        await storage.WriteStateAsync(state, repository, Ct);
        // The second write replaces the whole state. Channel 0 moves to Video3 channel 1, and
        // channel 1 is added on Video3 channel 0.
        await storage.WriteStateAsync(state = [state[0] with { BackupChannel = new(Video3, 1) }, new(new(Video1, 1), new(Video3, 0), Now)], repository, Ct);
        Assert.Equal(state, (await storage.ReadStateAsync(repository, Ct)).OrderBy(r => r.ReservedChannel.Index));

        errors = new ErrorsList();
        var reporter = Reporters.CreateCommonReporter(errors);
        var channelReporter = TestsReportersFactory<StorageTests>.Create(NullLoggerFactory.Instance).CreateChannelReservingReporter(errors);
        var (reserved, backup) = (new ChannelId<VideoServerId>(Video1, 0), new ChannelId<VideoServerId>(Video3, 0));
        // Opens a record with reserved time Now, backup time Now + 5 s and own time Now.
        await storage.StartReservingRecordAsync(reserved, backup, Now, Now.AddSeconds(5), Now, reporter, Ct);
        var serverNow = Now.AddMinutes(10);
        // An open record's range ends at the given server time, so Now + 10 min closes it to
        // Now…Now + 10 min for the query.
        var open = Assert.Single(await storage.ReadHistoryAsync(Video1, [0], new TimeRange(Now.AddHours(-1), Now.AddHours(1)), serverNow, repository, Ct));
        Assert.Equal((reserved, backup, new TimeRange(Now, serverNow)), (open.ReservedChannel, open.BackupChannel, open.ReservedRange));
        Assert.Single(await storage.ReadNearbyHistoryAsync(Video1, [0], Now.AddMinutes(5), serverNow, repository, Ct));
        Assert.Equal([Now.Date], Assert.Single(await storage.ReadDaysHistoryAsync(Video1, [0], serverNow, reporter, Ct)).Days);

        await storage.EndReservingRecordAsync(reserved, backup, Now.AddMinutes(30), channelReporter, Ct);
        Assert.Equal(new TimeRange(Now, Now.AddMinutes(30)), Assert.Single(await storage.ReadHistoryAsync(repository, Ct)).ReservedRange);
        var (reserved1, backup1) = (new ChannelId<VideoServerId>(Video1, 1), new ChannelId<VideoServerId>(Video3, 1));
        await storage.StartReservingRecordAsync(reserved1, backup1, Now, Now.AddSeconds(5), Now, reporter, Ct);
        await storage.EndReservingRecordAsync(reserved1, backup1, Now.AddMinutes(20), channelReporter, Ct);
        Assert.Equal([reserved, reserved1], // the record before the time on each channel
            (await storage.ReadNearbyHistoryAsync(Video1, [0, 1], Now.AddMinutes(35), serverNow, repository, Ct)).Select(r => r.ReservedChannel).OrderBy(c => c.Index));
        // That record was already closed at Now + 30 min, so ending it again is expected to be
        // reported as an error.
        await storage.EndReservingRecordAsync(reserved, backup, Now.AddMinutes(40), channelReporter, Ct);
        Assert.True(errors.HasErrors);
        // Trimming by Video3 at Now + 1 h removes both records, each of which ended by Now + 30
        // min.
        await storage.TrimAsync(Video3, Now.AddHours(1), reporter, Ct);
        Assert.Empty(await storage.ReadHistoryAsync(repository, Ct));
        await storage.StartReservingRecordAsync(reserved, backup, Now.AddHours(11), Now.AddHours(11), Now, reporter, Ct); // 23:00
        await storage.EndReservingRecordAsync(reserved, backup, Now.AddHours(2), channelReporter, Ct); // 01:00 the next day
        Assert.Equal([Now.Date, Now.Date.AddDays(1)], Assert.Single(await storage.ReadDaysHistoryAsync(Video1, [0], serverNow, reporter, Ct)).Days);

        await storage.StartReservingRecordAsync(reserved, backup, Now, Now, Now, reporter, Ct);
        // Removing Video3 as a backup server also removes the open record whose backup channel is
        // on it.
        await storage.RemoveBackupsAsync(Video3, reporter, Ct);
        Assert.Empty(await storage.ReadHistoryAsync(repository, Ct));
    }
}
