using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;

namespace TelreRex.Enterprise.SDK.API;

/// <summary>
/// Sign-in of a user.
/// </summary>
public static class AuthenticationApi
{
    public sealed record Credentials(string Login, string Password);
}

/// <summary>
/// Approval of a user's connection to a video server.
/// </summary>
public static class AcquireApproveApi
{
    public sealed record Request(VideoServerId ServerId, string Token);

    public sealed record ApproveConnectionResult(VideoServerId ServerId, ServerPermissions Permissions);
}

/// <summary>
/// Sign-in of a user to an analytics server.
/// </summary>
public static class AnalyticsServerAuthenticationApi
{
    public sealed record LoginResult(AnalyticsServerId ServerId, AnalyticsServerPermissions Permissions, string Token);
}
