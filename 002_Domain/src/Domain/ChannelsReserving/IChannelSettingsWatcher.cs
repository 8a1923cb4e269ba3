using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Последние известные настройки резервируемых каналов (доступны и после отключения сервера)
/// </summary>
public interface IChannelSettingsWatcher<TSettings>
{
    bool TryGetSettings(ChannelId<VideoServerId> channel, IChannelSettingsReaderWriterReporter reporter,
        [NotNullWhen(true)] out TSettings? settings);

    void UpdateConfig(IReadOnlyList<ChannelId<VideoServerId>> channelsToReserve);
}
