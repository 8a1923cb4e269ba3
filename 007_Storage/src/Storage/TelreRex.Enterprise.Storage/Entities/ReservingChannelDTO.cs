/*
 * One channel of a server configuration offered for reservation, with its channel index and a
 * priority.
 */
using System;
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Storage.Properties;

namespace TelreRex.Enterprise.Storage.Entities;

public class ReservingChannelDTO
{
    private ServerConfigurationDTO? _serverConfiguration;

    public Guid Id { get; set; }
    /// <summary>
    /// EF Core fills the nullable backing field directly; reading ServerConfiguration before it is
    /// set or loaded throws InvalidOperationException.
    /// </summary>
    [BackingField(nameof(_serverConfiguration))]
    public ServerConfigurationDTO ServerConfiguration
    {
        get => _serverConfiguration ?? throw new InvalidOperationException(Resource.Uninitialized + nameof(ServerConfiguration));
        set => _serverConfiguration = value;
    }
    public uint Index { get; set; }
    public uint Priority { get; set; }

    public ReservingChannelDTO(uint index, uint priority)
    {
        Index = index;
        Priority = priority;
    }
}
