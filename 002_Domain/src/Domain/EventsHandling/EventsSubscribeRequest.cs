namespace TelreRex.Enterprise.Domain.EventsHandling;

/// <summary>
/// Подписка на события сервера аналитики: виды событий по индексам каналов
/// </summary>
public sealed class EventsSubscribeRequest
{
    private readonly Dictionary<uint, HashSet<AnalyticsEventKind>> _channels = new();

    public IReadOnlyDictionary<uint, HashSet<AnalyticsEventKind>> Channels => _channels;

    public void Add(uint channelIndex, AnalyticsEventKind eventKind)
    {
        if (!_channels.TryGetValue(channelIndex, out var kinds))
            _channels[channelIndex] = kinds = new HashSet<AnalyticsEventKind>();

        kinds.Add(eventKind);
    }
}
