namespace TelreRex.Enterprise.Domain.System;

/// <summary>
/// The values are string keys. Changing the text breaks any configuration that still uses the old
/// key.
/// </summary>
public static class FeatureFlags
{
    /// <summary>
    ///  | Resereve channels flag    |   Client       |   Reserving   |
    /// +---------------------------+----------------+---------------+
    /// |   False                   |   Up to 1.3.9  |   False       |
    /// |   True                    |   1.3.9        |   True        |
    /// |   True                    |   from 1.3.10  |   False       |
    /// </summary>
    public const string ChannelsReserving = "ChannelsReserving";

    public const string ShowServersLocalUsers = "ShowServersLocalUsers";
    public const string EventsHandling = "EventsHandling";
}
