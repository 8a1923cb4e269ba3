namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

/// <summary>
/// Источник события: сервер (видео или аналитики), индекс и имя канала
/// </summary>
public sealed record SourceDescription(IServerId ServerId, uint ChannelIndex, string ChannelName);
