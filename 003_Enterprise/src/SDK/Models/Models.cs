using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.SDK.Models;

/// <summary>
/// Notification: the permissions on a video server changed.
/// </summary>
public sealed record ServerPermissionsChangedEventArgs(VideoServerId ServerId, ServerPermissions Permissions);

/// <summary>
/// Notification: the permissions on an analytics server changed.
/// </summary>
public sealed record AnalyticsServerPermissionsChangedEventArgs(AnalyticsServerId ServerId, AnalyticsServerPermissions Permissions);
