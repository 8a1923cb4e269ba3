/*
 * Holds the video and audio permission flags for one channel inside a server permission entry;
 * ServerPermissionDTO.ToServerPermissions turns a list of these into domain ChannelPermissions.
 */
using System;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Storage.Properties;

namespace TelreRex.Enterprise.Storage.Entities;

public class ChannelPermissionDTO
{
    private ServerPermissionDTO? _serverPermission;

    public Guid Id { get; set; }
    public int OrderNumber { get; set; }
    public bool CanConnectChannel { get; set; }
    public bool CanSetupChannel { get; set; }
    public bool CanPlayArchiveChannel { get; set; }
    public bool CanControlChannel { get; set; }
    public bool CanConnectAudio { get; set; }
    public bool CanPlayArchiveAudio { get; set; }

    /// <summary>
    /// Entity Framework Core reads and writes the nullable field directly through BackingField, so
    /// loading works even though the getter throws InvalidOperationException when the relation was
    /// never set or loaded.
    /// </summary>
    [BackingField(nameof(_serverPermission))]
    public ServerPermissionDTO ServerPermission
    {
        get => _serverPermission ?? throw new InvalidOperationException(Resource.Uninitialized + nameof(ServerPermission));
        set => _serverPermission = value;
    }
}
