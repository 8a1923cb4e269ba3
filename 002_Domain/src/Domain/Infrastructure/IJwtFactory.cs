using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.System;

namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Creates JWT tokens: for users of the back end (signed with its own key)
/// and for analytics servers (signed with the server's key, at the server's time)
/// </summary>
public interface IJwtFactory
{
    string CreateToken(AuthenticatedUser<EnterpriseRoles> user);

    bool TryCreateToken(AuthenticatedUser<AnalyticsServerPermissions> user, byte[] securityKey, DateTime time,
        ICreateTokenReporter reporter, [NotNullWhen(true)] out string? token);
}
