/*
 * Logs the steps of switching one channel to a backup channel. The reserved channel's id is
 * captured at construction and goes into every entry, so one instance serves one switch and
 * callers only pass the backup id. Failures are logged at Error, and acquire and release at Trace.
 * Dispose ends the scope handed in by the creator.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class ChannelsReservingSwitchOperationLogger: 
    IChannelsReservingSwitchOperationLogger
  {
    private readonly ChannelId<VideoServerId> _channelId;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional; when it is null, Dispose does nothing.
    /// </summary>
    private readonly IDisposable? _logScope;
    
    public ChannelsReservingSwitchOperationLogger(
      ChannelId<VideoServerId> channelId, 
      ILogger logger, 
      IDisposable? logScope)
    {
      _channelId = channelId;
      _logger = logger;
      _logScope = logScope;
    }

    public void Dispose()
    {
      _logScope?.Dispose();
    }

    public void GetSettingsFailed()
    {
      _logger.Log(LogLevel.Error,
        "Get channel({reservedChanel}]) settings failed",
        _channelId);
    }

    public void BackupChannelAcquiredFor(ChannelId<VideoServerId> backupChannelId)
    {
      // Arguments bind to placeholders by position: _channelId fills reservedChanel, and
      // backupChannelId fills backupChanel.
      _logger.Log(LogLevel.Trace,
        "For channel {reservedChanel}] backup channel({backupChanel}) has been acquired",
        _channelId, backupChannelId);
    }

    public void BackupChannelReleased(ChannelId<VideoServerId> backupChannelId)
    {
      _logger.Log(LogLevel.Trace,
        "For channel {reservedChanel}] backup channel({backupChanel}) has been released",
        _channelId, backupChannelId);
    }

    public void GetServerTimeFailed()
    {
      _logger.Log(LogLevel.Error,
        "Get server time failed for channel {reservedChanel}]",
        _channelId);
    }

    public void UnknownError(Exception exception)
    {
      // The exception goes to the logger's exception parameter, so it is recorded with the entry
      // rather than pasted into the text.
      _logger.Log(LogLevel.Error,  exception,
        "Switching to backup channel for channel {reservedChanel}] failed",
        _channelId);
    }
  }
}
