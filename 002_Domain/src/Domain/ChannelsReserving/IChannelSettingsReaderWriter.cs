/*
 * These contracts read the channel settings and channel counts of video servers, and the writer
 * can also set settings asynchronously or disable a channel. Each method reports failure by
 * returning false. A settings read guarantees a non-null out value when it returns true, and
 * problems go to the reporter passed in.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Чтение настроек каналов подключённых видеосерверов
/// </summary>
public interface IChannelSettingsReader<TSettings>
{
    bool TryGetSettings(ChannelId<VideoServerId> channel, [NotNullWhen(true)] out TSettings? settings,
        IChannelSettingsReaderWriterReporter reporter);

    bool TryGetChannelsCount(VideoServerId serverId, out uint channelsCount);
}

/// <summary>
/// Чтение и запись настроек каналов подключённых видеосерверов
/// </summary>
public interface IChannelSettingsReaderWriter<TSettings> : IChannelSettingsReader<TSettings>
{
    Task<bool> TrySetSettingsAsync(ChannelId<VideoServerId> channel, TSettings settings,
        IChannelSettingsReaderWriterReporter reporter, CancellationToken cancellationToken);

    bool TryDisableChannel(ChannelId<VideoServerId> channel, IChannelSettingsReaderWriterReporter reporter);
}
