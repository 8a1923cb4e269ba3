/*
 * Stores one role's permissions on one server, identified by InternalId: server and log access
 * flags, per-channel flags, an event access level and TxLimit. ToServerPermissions converts these
 * stored flags into the domain ServerPermissions object. The Role relation can be read only after
 * EF Core has set its backing field, otherwise InvalidOperationException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Storage.Properties;

namespace TelreRex.Enterprise.Storage.Entities;

public class ServerPermissionDTO
{
    private RoleDTO? _role;

    public Guid Id { get; set; }
    public string InternalId { get; set; }
    public bool CanConnectServer { get; set; }
    public bool CanSetupServer { get; set; }
    public bool CanPlayArchiveServer { get; set; }
    public bool CanControlServer { get; set; }
    public bool CanConnectLog { get; set; }
    public bool CanPlayArchiveLog { get; set; }
    public int AccessLevelForEvents { get; set; }
    public uint TxLimit { get; set; }
    
    [BackingField(nameof(_role))]
    public RoleDTO Role
    {
        get => _role ?? throw new InvalidOperationException(Resource.Uninitialized + nameof(Role));
        set => _role = value;
    }

    public List<ChannelPermissionDTO> ChannelPermissions { get; set; } = [];

    public ServerPermissionDTO(string internalId)
    {
        InternalId = internalId;
    }

    public ServerPermissions ToServerPermissions()
    {
        var serverPermission = new Permissions
        {
            CanConnect = CanConnectServer, CanControl = CanControlServer,
            CanPlayArchive = CanPlayArchiveServer, CanSetup = CanSetupServer
        };
        // Log permissions carry only connect and archive playback; the control and setup flags are
        // not set.
        var serverLogPermissions = new Permissions { CanConnect = CanConnectLog, CanPlayArchive = CanPlayArchiveLog };
        // Channel entries are converted in list order, not sorted by OrderNumber, so each array
        // position matches the entry's position in the list as it was loaded or filled in.
        var channelPermissions = ChannelPermissions.Select(r =>
            new ChannelPermissions
            {
                CanControl = r.CanControlChannel, CanPlayArchive = r.CanPlayArchiveChannel,
                CanSetup = r.CanSetupChannel, CanConnect = r.CanConnectChannel,
                AudioPermissions = new Permissions
                {
                    CanConnect = r.CanConnectAudio,
                    CanPlayArchive = r.CanPlayArchiveAudio
                }
            }).ToArray();

        // AccessLevelForEvents is passed to AccessLevel unchanged, and TxLimit is passed as it is.
        return new ServerPermissions(serverPermission, serverLogPermissions,
            channelPermissions, new AccessLevel(AccessLevelForEvents), TxLimit);
    }
}
