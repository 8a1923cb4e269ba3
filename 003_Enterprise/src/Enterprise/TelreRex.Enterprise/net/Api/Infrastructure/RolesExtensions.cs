namespace TelreRex.Enterprise.Api.Infrastructure;

public static class RolesExtensions
{
    /// <summary>
    /// Имена политик авторизации
    /// </summary>
    public static class PolicyNames
    {
        public const string AdminRoleRequirements = nameof(AdminRoleRequirements);
        public const string DenyAnonymousAuthorizationRequirement = nameof(DenyAnonymousAuthorizationRequirement);
    }
}

/// <summary>
/// Имена политик авторизации по ролям
/// </summary>
public static class TelreRexRoles
{
    public const string AdminRoleRequirements = RolesExtensions.PolicyNames.AdminRoleRequirements;
}
