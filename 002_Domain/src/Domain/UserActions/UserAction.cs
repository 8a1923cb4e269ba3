/*
 * Domain records of what a user did on a video server. An abstract base holds the time, the
 * server, an optional user id, the user name and an address. Each sealed subclass adds only the
 * data of one kind of action, such as an event id, an output pin state, a camera channel, a
 * snapshot, a time range or a channel list. Every property is get-only and set once from the
 * primary constructor, so an action cannot change after it is built. Channel lists are kept as the
 * reference passed in.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UserActions;

/// <summary>
/// Действие пользователя на видеосервере
/// </summary>
public abstract class UserAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName, string userAddress)
{
    public DateTime Timestamp { get; } = timestamp;
    public VideoServerId ServerId { get; } = serverId;
    /// <summary>
    /// Null when the action carries no user id; UserName is still required in that case.
    /// </summary>
    public UserId? UserId { get; } = userId;
    public string UserName { get; } = userName;
    public string UserAddress { get; } = userAddress;
}

/// <summary>
/// Pairs a channel index with whether its audio was used as well. The watched and exported channel
/// lists are made of these.
/// </summary>
public sealed record ChannelIndexWithAudio(uint Index, bool HasAudio);

/// <summary>
/// machineName is passed to the base userAddress parameter, so for this action and every action
/// below, UserAddress holds the machine name.
/// </summary>
public sealed class UserFailedToLoginAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName, string machineName)
    : UserAction(timestamp, serverId, userId, userName, machineName);

public sealed class UserLoggedInAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName, string machineName)
    : UserAction(timestamp, serverId, userId, userName, machineName);

public sealed class UserLoggedOutAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName, string machineName)
    : UserAction(timestamp, serverId, userId, userName, machineName);

public sealed class UserRanEventAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName, string machineName,
    int eventId) : UserAction(timestamp, serverId, userId, userName, machineName)
{
    public int EventId { get; } = eventId;
}

public sealed class UserSwitchedOutPinAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName, string machineName,
    uint cameraId, uint pinIndex, bool state) : UserAction(timestamp, serverId, userId, userName, machineName)
{
    /// <summary>
    /// Channel is set from the cameraId argument and Pin from pinIndex, so the property names
    /// differ from the constructor's.
    /// </summary>
    public uint Channel { get; } = cameraId;
    public uint Pin { get; } = pinIndex;
    public bool State { get; } = state;
}

public sealed class UserRotatedCameraAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName, string machineName,
    uint cameraId) : UserAction(timestamp, serverId, userId, userName, machineName)
{
    public uint Channel { get; } = cameraId;
}

public sealed class UserTookSnapshotAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName, string machineName,
    uint cameraId, DateTime snapshootTime, string description) : UserAction(timestamp, serverId, userId, userName, machineName)
{
    public uint Channel { get; } = cameraId;
    /// <summary>
    /// SnapshotTime comes from its own argument and is separate from the base Timestamp, so the two
    /// may differ.
    /// </summary>
    public DateTime SnapshotTime { get; } = snapshootTime;
    public string Description { get; } = description;
}

public sealed class UserGotServersLogAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName, string machineName,
    TimeRange watchingRange) : UserAction(timestamp, serverId, userId, userName, machineName)
{
    /// <summary>
    /// Range is taken from the watchingRange argument.
    /// </summary>
    public TimeRange Range { get; } = watchingRange;
}

public sealed class UserWatchedChannelsInRealtimeAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName,
    string machineName, IReadOnlyList<ChannelIndexWithAudio> usedCameras) : UserAction(timestamp, serverId, userId, userName, machineName)
{
    public IReadOnlyList<ChannelIndexWithAudio> Channels { get; } = usedCameras;
}

public sealed class UserWatchedChannelsInArchiveAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName,
    string machineName, TimeRange watchingRange, IReadOnlyList<ChannelIndexWithAudio> usedCameras)
    : UserAction(timestamp, serverId, userId, userName, machineName)
{
    /// <summary>
    /// Range and Channels together give the time span and the channels, each with its audio flag.
    /// </summary>
    public TimeRange Range { get; } = watchingRange;
    public IReadOnlyList<ChannelIndexWithAudio> Channels { get; } = usedCameras;
}

public sealed class UserExportedChannelsAction(DateTime timestamp, VideoServerId serverId, UserId? userId, string userName,
    string machineName, TimeRange watchingRange, IReadOnlyList<ChannelIndexWithAudio> usedCameras)
    : UserAction(timestamp, serverId, userId, userName, machineName)
{
    /// <summary>
    /// Has the same shape as the archive-watching action: a time range plus channels with audio
    /// flags.
    /// </summary>
    public TimeRange Range { get; } = watchingRange;
    public IReadOnlyList<ChannelIndexWithAudio> Channels { get; } = usedCameras;
}
