namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Подключенный сервер и его адрес
/// </summary>
public record ServerDescription<TId>(TId Id, ServerAddress Address) where TId : IServerId;
