using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

/// <summary>
/// Права на видеосервер без хвоста каналов без прав (канал за концом списка не имеет прав)
/// </summary>
public static class ServerPermissionsNormalizer
{
    public static ServerPermissions Normalize(ServerPermissions permissions)
    {
        var count = permissions.Channels.Count;
        while (count > 0 && permissions.Channels[count - 1] == default)
            count--;

        return count == permissions.Channels.Count ? permissions : permissions with { Channels = permissions.Channels.Take(count).ToList() };
    }
}
