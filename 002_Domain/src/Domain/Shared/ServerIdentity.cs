namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Идентификатор сервера и его последнее известное название
/// </summary>
public record ServerIdentity<TId>(TId ServerId, string? LastKnownTitle) where TId : IServerId;
