/*
 * A logger for one channel switch operation. It is disposable so that a using block can scope it,
 * and it records failures and the acquiring and releasing of backup channels.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

public interface IChannelsReservingSwitchOperationLogger : IDisposable
{
    void GetSettingsFailed();
    void BackupChannelAcquiredFor(ChannelId<VideoServerId> backupChannelId);
    void BackupChannelReleased(ChannelId<VideoServerId> backupChannelId);
    void GetServerTimeFailed();
    void UnknownError(Exception exception);
}
