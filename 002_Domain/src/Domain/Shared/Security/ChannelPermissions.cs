/*
 * Channel rights: four flags plus separate audio rights, composed by OR so that the combined set
 * allows whatever either source allows.
 */
namespace TelreRex.Enterprise.Domain.Shared.Security;

/// <summary>
/// Права на канал видеосервера, включая звук
/// </summary>
public interface IChannelPermissions : IPermissions
{
    IPermissions AudioPermissions { get; }
}

public readonly record struct ChannelPermissions : IChannelPermissions
{
    public bool CanConnect { get; init; }
    public bool CanSetup { get; init; }
    public bool CanPlayArchive { get; init; }
    public bool CanControl { get; init; }
    public Permissions AudioPermissions { get; init; }

    IPermissions IChannelPermissions.AudioPermissions => AudioPermissions;

    /// <summary>
    /// Each flag is ORed, and audio uses Permissions.Compose. Example: CanConnect true and CanSetup
    /// false, composed with CanSetup true, gives both as true.
    /// </summary>
    public ChannelPermissions Compose(IChannelPermissions other) => new()
    {
        CanConnect = CanConnect || other.CanConnect,
        CanSetup = CanSetup || other.CanSetup,
        CanPlayArchive = CanPlayArchive || other.CanPlayArchive,
        CanControl = CanControl || other.CanControl,
        AudioPermissions = AudioPermissions.Compose(other.AudioPermissions)
    };

    /// <summary>
    /// Composing an all-false default with the input copies any IChannelPermissions into this
    /// concrete struct.
    /// </summary>
    public static ChannelPermissions CreateFrom(IChannelPermissions permissions) => new ChannelPermissions().Compose(permissions);
}
