/*
 * Flag set of analytics server rights, with a composition helper.
 */
namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Права на сервере аналитики
/// </summary>
[Flags]
public enum AnalyticsServerPermissions
{
    None = 0,
    EventsHandling = 1
}

public static class AnalyticsServerPermissionsExtensions
{
    /// <summary>
    /// Bitwise OR: None composed with EventsHandling gives EventsHandling.
    /// </summary>
    public static AnalyticsServerPermissions Compose(this AnalyticsServerPermissions permissions, AnalyticsServerPermissions other)
        => permissions | other;
}
