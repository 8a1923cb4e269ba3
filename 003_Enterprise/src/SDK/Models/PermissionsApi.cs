using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.RolesApi;

namespace TelreRex.Enterprise.SDK.Models.PermissionsApi;

/// <summary>
/// The object whose permissions are audited.
/// </summary>
public enum PermissionObjectType
{
    Server,
    Log,
    Channel,
}

/// <summary>
/// The permissions a role gives on the audited object.
/// </summary>
public sealed record PermissionAuditItem<T>(RoleIdentity Role, T Permissions);

/// <summary>
/// A video server in the list of a role's servers.
/// </summary>
public sealed record VideoServersListEntry(VideoServerId Id, ServerAddress? Address, string? Title, bool IsConfigured, bool IsConnected);

/// <summary>
/// Id and title of a video server.
/// </summary>
public sealed record VideoServerDescription(VideoServerId Id, string? Title);
