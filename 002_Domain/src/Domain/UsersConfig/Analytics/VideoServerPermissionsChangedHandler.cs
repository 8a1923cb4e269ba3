/*
 * Callback shape for a role's new permissions on one video server, used by the roles repository's
 * change event.
 */
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.Domain.UsersConfig;

public delegate void VideoServerPermissionsChangedHandler(RoleIdentity roleIdentity, VideoServerId serverId, ServerPermissions permissions);
