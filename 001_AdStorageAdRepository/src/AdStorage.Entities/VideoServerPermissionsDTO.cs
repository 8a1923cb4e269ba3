using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace AdStorage.Entities;

/// <summary>
/// Права на видеосервер, как они хранятся в AD (ИНН сервера строкой)
/// </summary>
public sealed record VideoServerPermissionsDTO(string ServerId, ServerPermissions Permissions) : IServerPermissionsDTO
{
    [JsonIgnore]
    public VideoServerId Id => VideoServerId.Parse(ServerId);

    public ServerPermissions Convert() => Permissions;

    public static VideoServerPermissionsDTO Convert(ServerPermissions permissions, VideoServerId id) => new(id.ToString(), permissions);
}
