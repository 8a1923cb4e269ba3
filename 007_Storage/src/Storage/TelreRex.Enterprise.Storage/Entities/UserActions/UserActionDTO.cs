/*
 * Logs user activity on servers, one subclass per action kind over shared columns: the server id,
 * an optional user id, the user name and address, and both the server's time and the enterprise
 * time. Kinds that carry extra data hold a Details object. Each detail type exposes a static Empty
 * instance that serves as the default value.
 */
using System;
using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities.UserActions;

public abstract class UserActionDTO
{
    public Guid Id { get; set; }
    public string ServerId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an action can be stored without a known user id, keeping only the name and
    /// address.
    /// </summary>
    public Guid? UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string UserAddress { get; set; } = string.Empty;
    public LocalDateTime ServerTime { get; set; }
    public LocalDateTime EnterpriseTime { get; set; }
}

public class FailedToLogin : UserActionDTO
{
}

public class LoggedIn : UserActionDTO
{
}

public class LoggedOut : UserActionDTO
{
}

public class WatchedChannelsInRealtime : UserActionDTO
{
    /// <summary>
    /// Every new instance starts with the same shared Empty object, so changing that object's
    /// arrays or properties in place, rather than assigning a new Details, would change the default
    /// for all of them.
    /// </summary>
    public ChannelsDetails Details { get; set; } = ChannelsDetails.Empty;
}

public class WatchedChannelsInArchive : UserActionDTO
{
    public ChannelsAndRangeDetails Details { get; set; } = ChannelsAndRangeDetails.Empty;
}

public class ExportedChannels : UserActionDTO
{
    public ChannelsAndRangeDetails Details { get; set; } = ChannelsAndRangeDetails.Empty;
}

public class RotatedCamera : UserActionDTO
{
    public ChannelDetails Details { get; set; } = ChannelDetails.Empty;
}

public class SwitchedOutPin : UserActionDTO
{
    public SwitchedOutPinDetails Details { get; set; } = SwitchedOutPinDetails.Empty;
}

public class RanEvent : UserActionDTO
{
    public RanEventDetails Details { get; set; } = RanEventDetails.Empty;
}

public class GotServersLog : UserActionDTO
{
    public RangeDetails Details { get; set; } = RangeDetails.Empty;
}

public class TookSnapshoot : UserActionDTO
{
    public SnapshootDetails Details { get; set; } = SnapshootDetails.Empty;
}

public class ChannelsDetails
{
    public string[] Video { get; set; } = [];
    public string[] Audio { get; set; } = [];

    public static readonly ChannelsDetails Empty = new();
}


public class ChannelsAndRangeDetails : ChannelsDetails
{
    /// <summary>
    /// Range values are DateTime, unlike the LocalDateTime columns on the action itself.
    /// </summary>
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    
    /// <summary>
    /// The new modifier hides ChannelsDetails.Empty, so ChannelsAndRangeDetails.Empty returns the
    /// derived type.
    /// </summary>
    public static new readonly ChannelsAndRangeDetails Empty = new();
}

public class ChannelDetails
{
    public string ChannelId { get; set; } = string.Empty;
    
    public static new readonly ChannelDetails Empty = new();
}

public class SwitchedOutPinDetails
{
    public int ChannelId { get; set; }
    public int PinId { get; set; }
    public bool State { get; set; }
    
    public static new readonly SwitchedOutPinDetails Empty = new();
}

public class RanEventDetails
{
    public int EventId { get; set; }

    public static new readonly RanEventDetails Empty = new();
}


public class RangeDetails
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    
    public static new readonly RangeDetails Empty = new();
}

public class SnapshootDetails
{
    public DateTime SnapshootTime { get; set; }

    public string ChannelId { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    
    public static new readonly SnapshootDetails Empty = new();
}
