using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.UserGroupsApi;
using TelreRex.Enterprise.SDK.API.UsersApi;

namespace TelreRex.Enterprise.SDK.Core;

/// <summary>
/// New password of a video or analytics server (null: the default one).
/// </summary>
public sealed record ChangePasswordRequest(string? Password);

/// <summary>
/// An item of the users tree: a user or a users group.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(User), nameof(User))]
[JsonDerivedType(typeof(UsersGroup), nameof(UsersGroup))]
public abstract record UsersTreeItem;

/// <summary>
/// An item of a filtered users tree: a user or a users group with its children.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(FilteredUser), nameof(FilteredUser))]
[JsonDerivedType(typeof(FilteredUsersGroup), nameof(FilteredUsersGroup))]
public abstract record FilteredUsersTreeItem;

/// <summary>
/// A configured server with its connection state.
/// </summary>
public record ServersListEntry<TId>(TId Id, ServerAddress? Address, string? Title, bool IsConnected, string? LastError);

/// <summary>
/// Result of an operation called through a hub.
/// </summary>
public sealed record WebOperationResult(bool Success, IReadOnlyList<string>? Errors)
{
    public static WebOperationResult OnSuccess() => new(true, null);

    public static WebOperationResult OnFailure(IReadOnlyList<string> errors) => new(false, errors);
}

/// <summary>
/// Result of a request called through a hub: the value or the errors.
/// </summary>
public sealed record WebRequiredResult<T>(bool Success, T? Result, IReadOnlyList<string>? Errors)
{
    public static WebRequiredResult<T> OnSuccess(T result) => new(true, result, null);

    public static WebRequiredResult<T> OnFailure(IReadOnlyList<string> errors) => new(false, default, errors);
}
