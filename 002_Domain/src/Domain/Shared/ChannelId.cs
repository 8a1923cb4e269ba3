namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Канал сервера
/// </summary>
public interface IChannelId
{
    IServerId ServerId { get; }
    uint Index { get; }
}

/// <summary>
/// Канал сервера: сервер и индекс канала на нем
/// </summary>
public sealed record ChannelId<TId>(TId ServerId, uint Index) : IChannelId where TId : IServerId
{
    IServerId IChannelId.ServerId => ServerId;
}
