// Stand-in for the maker's video-server SDK, namespace TelreRex.Archive (not to be had). Written from its callers
// only (006 UserActionsWatcher.cs reads a player report's WatchingRange, MiscMask and Cameras; VideoServersStateWatcher
// gets the range of a removed archive record through TelreRexServer.ArchiveRecordRemoved).
namespace TelreRex.Archive;

/// <summary>A range of archive time, as a video server reports it.</summary>
public readonly record struct ArchiveRange(DateTime Start, DateTime End);

/// <summary>How a channel took part in an archive player session.</summary>
[Flags]
public enum PlayerFilter
{
    None = 0,
    Watching = 1,
    QuadWatching = 2,
    Sound = 4
}

/// <summary>Other things a player session did; anything but None means the server's log was read.</summary>
[Flags]
public enum PlayerMiscMask
{
    None = 0,
    ServerLog = 1
}
