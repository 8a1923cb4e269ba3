using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.Core;
using TelreRex.Enterprise.SDK.Models.LocalSecurityApi;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.SDK.API.UsersApi;

/// <summary>
/// A user in the users tree.
/// </summary>
public sealed record User(Guid Id, string Name, string? ProfileName, bool UseAuthServer) : UsersTreeItem;

/// <summary>
/// A user found by a filter.
/// </summary>
public sealed record FilteredUser(Guid Id, string Name, string? ProfileName) : FilteredUsersTreeItem;

/// <summary>
/// Id and name of a user.
/// </summary>
public sealed record UserDescription(UserId Id, UserName UserName);

/// <summary>
/// Local security of a user.
/// </summary>
public sealed record UserLocalSecurity(UserId Id, UserName UserName, LocalSecurity LocalSecurity);

/// <summary>
/// A user connected to video or analytics servers (Id is null for a server's local user).
/// </summary>
public sealed record ConnectedUser(UserId? Id, string Name, IReadOnlyList<VideoServerDescription> VideoServers,
    IReadOnlyList<AnalyticsServerDescription> AnalyticsServers);

/// <summary>
/// Id and title of an analytics server.
/// </summary>
public sealed record AnalyticsServerDescription(AnalyticsServerId Id, string? Title);

public sealed record AddUserRequest(string Login, string Password, UserGroupId? GroupId, string? ProfileName);

/// <summary>
/// Change of a user: null leaves a value as it is.
/// </summary>
public sealed record UpdateUserRequest(string? Login, string? Password, string? ProfileName, bool? UseAuthServer);
