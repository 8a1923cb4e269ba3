using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Запрос подключения нового видеосервера, ожидающий подтверждения администратором
/// </summary>
public sealed record ServerApproveRequest(DateTime Timestamp, VideoServerId Id, string RemoteHost, string Title, byte[] PublicKey);
