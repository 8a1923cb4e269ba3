using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Config;

/// <summary>
/// Конфигурация видеосервера: публичный ключ и пароль, с которыми к нему подключается сервер предприятия
/// </summary>
public sealed record VideoServerConfiguration(VideoServerId ServerId, byte[] PublicKey, string Password, string LastKnownTitle)
    : IServerConfiguration<VideoServerId>;
