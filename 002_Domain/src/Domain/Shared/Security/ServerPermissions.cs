/*
 * Video server rights: server, log and per-channel permissions, plus an event access level and a
 * limit. Compose merges two sets so that the result allows whatever either one allows.
 */
namespace TelreRex.Enterprise.Domain.Shared.Security;

/// <summary>
/// Права на видеосервер
/// </summary>
public interface IServerPermissions
{
    IPermissions Server { get; }
    IPermissions Log { get; }
    IReadOnlyList<IChannelPermissions> Channels { get; }
    AccessLevel AccessLevelForEvents { get; }
    uint TxLimit { get; }
}

public sealed record ServerPermissions(
    Permissions Server,
    Permissions Log,
    IReadOnlyList<ChannelPermissions> Channels,
    AccessLevel AccessLevelForEvents,
    uint TxLimit) : IServerPermissions
{
    IPermissions IServerPermissions.Server => Server;
    IPermissions IServerPermissions.Log => Log;
    /// <summary>
    /// Builds a new list on each read, casting every channel to the interface.
    /// </summary>
    IReadOnlyList<IChannelPermissions> IServerPermissions.Channels => Channels.Cast<IChannelPermissions>().ToList();

    /// <summary>
    /// Объединение прав двух ролей: разрешено то, что разрешено хотя бы одной
    /// </summary>
    public ServerPermissions Compose(IServerPermissions other)
    {
        var otherChannels = other.Channels;
        // The merged list is as long as the longer input, so lengths 3 and 5 give 5 channels.
        var channels = new ChannelPermissions[Math.Max(Channels.Count, otherChannels.Count)];
        for (var i = 0; i < channels.Length; i++)
        {
            // A channel past the end of this list counts as default, meaning no rights, so at
            // indices 3 and 4 the other side's channel is taken unchanged.
            var channel = i < Channels.Count ? Channels[i] : default;
            channels[i] = i < otherChannels.Count ? channel.Compose(otherChannels[i]) : channel;
        }

        return new ServerPermissions(
            Server.Compose(other.Server),
            Log.Compose(other.Log),
            channels,
            AccessLevelForEvents.CompareTo(other.AccessLevelForEvents) >= 0 ? AccessLevelForEvents : other.AccessLevelForEvents,
            Math.Max(TxLimit, other.TxLimit));
    }

    /// <summary>
    /// An existing ServerPermissions is returned as the same instance; any other implementation is
    /// rebuilt into concrete structs with a new channel list.
    /// </summary>
    public static ServerPermissions CreateFrom(IServerPermissions permissions)
        => permissions as ServerPermissions
           ?? new ServerPermissions(
               Permissions.CreateFrom(permissions.Server),
               Permissions.CreateFrom(permissions.Log),
               permissions.Channels.Select(ChannelPermissions.CreateFrom).ToList(),
               permissions.AccessLevelForEvents,
               permissions.TxLimit);
}
