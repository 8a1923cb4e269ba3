using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.SDK.API.RolesApi;

public sealed record RoleIdentity(RoleId Id, string Name);

/// <summary>
/// A page of the roles list and the number of roles found.
/// </summary>
public sealed record RolesPage(IReadOnlyList<RoleIdentity> Roles, int TotalCount);

/// <summary>
/// A role with its properties, parent roles and users.
/// </summary>
public sealed record RoleEntry(RoleId Id, string Name, string? ProfileName, bool UseAuthServer, IReadOnlyList<RoleIdentity> MemberOf,
    IReadOnlyList<UserRelations> Users);

/// <summary>
/// A user of a role with all the user's roles.
/// </summary>
public sealed record UserRelations(UserId Id, string Name, IReadOnlyList<RoleIdentity> Roles);

/// <summary>
/// A role's permissions on a video server and its channels.
/// </summary>
public sealed record VideoServerPermissions(VideoServerDescription Description, Permissions Server, Permissions Log,
    IReadOnlyList<VideoChannelPermissions> Channels, int AccessLevelForEvents, uint TxLimit);

public sealed record VideoChannelPermissions(uint Index, string? Title, ChannelPermissions Permissions);

/// <summary>
/// An analytics server with a role's permissions on it.
/// </summary>
public sealed record AnalyticsServersListEntry(AnalyticsServerId Id, ServerAddress Address, string? Title,
    AnalyticsServerPermissions Permissions, bool IsConnected);

/// <summary>
/// Change of a role's permissions on a video server: null leaves a value as it is.
/// </summary>
public sealed record SetVideoServerPermissionsRequest(IReadOnlyList<VideoChannelPermissionsEntry>? Channels, Permissions? Server,
    Permissions? Log, int? AccessLevelForEvents, uint? TxLimit);

public sealed record VideoChannelPermissionsEntry(int Id, ChannelPermissions Permissions);

public sealed record UpdateAnalyticsServerPermissionsRequest(AnalyticsServerPermissions Permissions);

public sealed record AddRoleRequest(string Name);

public sealed record UpdateRoleRelationsRequest(IReadOnlyList<RoleId>? MemberOf, IReadOnlyList<UserId>? Members);

public sealed record UpdateRolePropertiesRequest(string? RoleName, string? ProfileName, bool? UseAuthServer);
