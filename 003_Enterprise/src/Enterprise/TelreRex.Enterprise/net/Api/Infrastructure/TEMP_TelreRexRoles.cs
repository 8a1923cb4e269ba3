namespace TelreRex.Enterprise.Api.Infrastructure;

// TEMP: the start branch writes TelreRexRoles; delete on merging main.
public static class TelreRexRoles
{
    public const string AdminRoleRequirements = nameof(AdminRoleRequirements);
}
