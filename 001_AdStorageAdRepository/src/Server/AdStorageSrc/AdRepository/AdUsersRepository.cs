/*
 * Stores the LDAP client, root group id, configuration and logger. It creates four caches with the
 * same refresh period; each cache runs its own timer, so permissions, roles and users are reset
 * separately at that interval.
 */
using AdStorage.AdRepository.Cache;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace AdStorage.AdRepository;

public partial class AdUsersRepository
{
    private AdUsersRepository(UserPermissionsReaderWriter ldapClient, UserGroupId? rootGroupId, DomainConfiguration configuration,
        TimeSpan cacheRefreshPeriod, ILdapLogger logger)
    {
        LdapClient = ldapClient;
        _rootGroupId = rootGroupId;
        Configuration = configuration;
        Logger = logger;
        VideoServersPermissionsCache = new VideoServersPermissionsCache(cacheRefreshPeriod);
        AnalyticsServersPermissionsCache = new AnalyticsServersPermissionsCache(cacheRefreshPeriod);
        RolesCache = new RolesCache(cacheRefreshPeriod);
        UsersCache = new UsersCache(cacheRefreshPeriod);
    }
}
