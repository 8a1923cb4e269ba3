/*
 * Callback signature carrying a role, an analytics server id and that role's permissions for the
 * server.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public delegate void AnalyticsServerPermissionsChangedHandler(RoleIdentity roleIdentity, AnalyticsServerId serverId, AnalyticsServerPermissions permissions);
