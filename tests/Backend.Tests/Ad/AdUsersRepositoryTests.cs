/*
 * Runs AdUsersRepository against a live Samba AD directory, set up the way AuthService sets it up,
 * using a Domain configuration bound from environment variables with built-in defaults. Each test
 * gets its repository from CreateAsync. The first test covers sign-in, the user tree, search and
 * the role graph. The second writes permissions and properties, then reads them back through a
 * second repository. The third deletes a user over raw LDAP and checks that the repository
 * notices. The tests change the shared directory, and the third deletes carol, so running them
 * again needs the directory rebuilt.
 */
using System.DirectoryServices.Protocols;
using System.Text;
using AdStorage;
using AdStorage.AdRepository;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization;
using Xunit;

namespace Backend.Tests.Ad;

/// <summary>
/// AdUsersRepository as AuthService creates it (StorageScheme:Users = AD, section LdapConnection), on the Samba AD DC of
/// scripts/test.sh: OU=TestUsers with alice, carol and OU=Night (bob); groups Guards (alice, bob, Seniors) and Seniors (alice).
/// </summary>
public class AdUsersRepositoryTests
{
    /// <summary>
    /// The reporters are given a DefaultHttpContext so that Web API reporters have a request
    /// context outside a running server; every test shares them.
    /// </summary>
    private static readonly WebApiReportersFactory<AdUsersRepositoryTests> Reporters =
        new(NullLoggerFactory.Instance, new HttpContextAccessor { HttpContext = new DefaultHttpContext() });
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// A fixed video server id, used as the key under which the second test writes and reads
    /// permissions.
    /// </summary>
    private static readonly VideoServerId Video = VideoServerId.Parse("01801019009B54D84DFC46");

    /// <summary>
    /// Each setting comes from TELREREX_TEST_AD_ plus its name, or else from the fallback. For
    /// example, Env("PORT", "389") gives "389" unless TELREREX_TEST_AD_PORT is set.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable("TELREREX_TEST_AD_" + name) ?? fallback;

    /// <summary>
    /// This goes through the same configuration binder as the app's LdapConnection section, so the
    /// keys must match DomainConfiguration's property names. RootGroup is fixed to TestUsers, which
    /// makes that OU the root of the tree.
    /// </summary>
    internal static readonly DomainConfiguration Domain = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["LdapConnection:Address"] = Env("HOST", "127.0.0.1"), ["LdapConnection:Port"] = Env("PORT", "389"),
        ["LdapConnection:Name"] = Env("USER", "Administrator"), ["LdapConnection:Password"] = Env("PASSWORD", "Passw0rd!x"),
        ["LdapConnection:Domain"] = Env("DOMAIN", "TEST"), ["LdapConnection:RootDistinguishedName"] = Env("BASE", "DC=test,DC=local"),
        ["LdapConnection:RootGroup"] = "TestUsers"
    }).Build().GetSection("LdapConnection").Get<DomainConfiguration>()!;

    /// <summary>
    /// The configuration must pass Validate before the repository is built; the setup reporter
    /// lives only until CreateAsync returns.
    /// </summary>
    private static async Task<AdUsersRepository> CreateAsync(DomainConfiguration? domain = null)
    {
        // Null means the shared Domain; callers pass variants of it made with a with-expression.
        domain ??= Domain;
        Assert.True(domain.Validate(new StringBuilder()));
        var reportersFactory = ServiceReportersFactory<AdUsersRepository>.Create(NullLoggerFactory.Instance);
        using var reporter = reportersFactory.CreateUserGroupOperationReporter(domain.RootGroup, null, LogLevel.Error, "CreateStorages");
        return await AdUsersRepository.CreateAsync(domain, TimeSpan.FromMinutes(60), reporter, reportersFactory.CreateLdapLogger());
    }

    /// <summary>
    /// Only the users placed directly in the node are listed, not the users of its subgroups.
    /// </summary>
    private static IEnumerable<string> Names(UserTreeNode node) => node.Users.Select(u => u.UserIdentity.UserName.Name);

    [Fact]
    public async Task SignInWithAdPassword_UserTree_RolesWithMembers()
    {
        using var repository = await CreateAsync();
        var errors = new ErrorsList();
        // Signs in with the DOMAIN\name form, which must come back as UserName("TEST", "alice").
        var alice = await repository.TryAuthenticateAsync(UserName.Parse(@"TEST\alice"), "Alic3Pass!x", Reporters.CreateUserOperationReporter("alice", errors), Ct);
        Assert.Equal(new UserName("TEST", "alice"), alice!.UserName);
        Assert.False(errors.HasErrors);
        Assert.Null(await repository.TryAuthenticateAsync(new UserName("", "alice"), "wrong", Reporters.CreateUserOperationReporter("alice", errors), Ct));
        // An empty password must be rejected as well, because an LDAP simple bind with an empty
        // password can succeed as an unauthenticated bind.
        Assert.Null(await repository.TryAuthenticateAsync(new UserName("", "alice"), "", Reporters.CreateUserOperationReporter("alice", errors), Ct));

        // errors gets a new list so that anything the failed sign-ins reported is not counted by
        // the final HasErrors check.
        var groupReporter = Reporters.CreateUserGroupOperationReporter(null, errors = new ErrorsList());
        var root = await repository.GetTreeItemAsync(null, groupReporter, Ct);
        Assert.Equal("TestUsers", root.Group!.Name);
        Assert.Contains("alice", Names(root));
        Assert.Equal("Night", Assert.Single(root.Groups).Name);
        // The Night subgroup holds bob and no one else.
        Assert.Equal(["bob"], Names(await repository.GetTreeItemAsync(root.Groups[0].Id, groupReporter, Ct)));
        // Search results come grouped by their containing group: one Night node whose only child
        // is bob.
        var found = Assert.Single(await repository.GetUsersByNameAsync("bo", groupReporter, Ct));
        Assert.Equal(("Night", "bob"), (((Group)found.Item).Name, ((User)Assert.Single(found.Children!).Item).UserIdentity.UserName.Name));
        // no root group: the search climbs to the configured base, written here in other case and spacing than the DC's names
        using (var byBase = await CreateAsync(Domain with { RootGroup = null, RootDistinguishedName = "ou=testusers, " + Domain.RootDistinguishedName.ToLowerInvariant() }))
            Assert.Equal("Night", ((Group)Assert.Single(await byBase.GetUsersByNameAsync("bo", groupReporter, Ct).WaitAsync(TimeSpan.FromMinutes(1))).Item).Name);

        // Seniors is nested in Guards, so the MemberOf of Seniors must be exactly Guards.
        var rolesReporter = Reporters.CreateRolesOperationReporter(errors);
        var guards = Assert.Single(await repository.GetRolesAsync("Guards", rolesReporter, Ct)).Identity;
        var seniors = Assert.Single(await repository.GetRolesAsync("Seniors", rolesReporter, Ct));
        Assert.Equal([guards], seniors.MemberOf);
        var graph = await repository.TryGetRoleFullInfoAsync(guards.Id, Reporters.CreateRoleOperationReporter(guards.Id, errors), Ct);
        // Names are sorted because the order of the result is not fixed. Alice and bob are both
        // direct members of Guards, while the nested role shows up only in Members.
        Assert.Equal(["alice", "bob"], graph!.Users.Select(u => u.UserName.Name).Order());
        Assert.Equal([seniors.Identity], graph.Members);
        // Alice belongs directly to both roles, so both are listed.
        Assert.Equal(["Guards", "Seniors"], (await repository.TryGetDirectRolesForUserAsync(alice.Id,
            Reporters.CreateUserOperationReporter(alice.Id, errors), Ct))!.Select(r => r.Identity.RoleName).Order());
        Assert.False(errors.HasErrors);

        // With the configured domain the factory gives a bound connection, which the caller then
        // owns and disposes. With an empty Domain it returns false without connecting.
        Assert.True(new LdapConnectionsFactory(new(Domain), NullLogger.Instance).TryCreate(out var connection));
        connection!.Dispose();
        Assert.False(new LdapConnectionsFactory(new(Domain with { Domain = "" }), NullLogger.Instance).TryCreate(out _));
    }

    [Fact]
    public async Task RolePermissions_UserProfileAndLocalSecurity_WrittenAndReadBack()
    {
        var errors = new ErrorsList();
        var video = Reporters.CreateServerPermissionsOperationReporter(Video, errors);
        var analyticsId = new AnalyticsServerId(Guid.NewGuid());
        var analytics = Reporters.CreateServerPermissionsOperationReporter(analyticsId, errors);
        // Two channels, the second one all defaults, so the write-and-read round trip must keep
        // both the set and the unset values.
        var permissions = new ServerPermissions(new Permissions { CanConnect = true, CanControl = true }, new Permissions { CanConnect = true },
            [new ChannelPermissions { CanConnect = true, AudioPermissions = new Permissions { CanConnect = true } }, new ChannelPermissions()],
            AccessLevel.FromUserFriendlyValue(3), 7);
        // The update request passes null for the middle three local-security flags, and here they
        // are expected as false. This is the value both the user and the role must read back.
        var properties = new SubjectProperties("night", true, new SubjectLocalSecurity(true, false, false, false, true));
        RoleIdentity seniors;
        UserIdentity alice;
        // The writing repository is disposed before the fresh one is created.
        using (var repository = await CreateAsync())
        {
            seniors = Assert.Single(await repository.GetRolesAsync("Seniors", Reporters.CreateRolesOperationReporter(errors), Ct)).Identity;
            // The delegate receives the current permissions and returns the ones to store; here it
            // ignores them and replaces them.
            Assert.True(await repository.TryAddOrUpdateServerPermissionsAsync(seniors.Id, Video, _ => permissions, video, Ct));
            Assert.True(await repository.TryAddOrUpdateServerPermissionsAsync(seniors.Id, analyticsId, _ => AnalyticsServerPermissions.EventsHandling,
                analytics, Ct));
            alice = (await repository.TryGetUserByNameAsync(new UserName("", "alice"), Reporters.CreateUserOperationReporter("alice", errors), Ct))!.UserIdentity;
            Assert.True(await repository.TryUpdateUserAsync(alice.Id, new UserPropertiesUpdateRequest(null, null, new SubjectPropertiesUpdateRequest("night", true,
                new SubjectLocalSecurityUpdateRequest(true, null, null, null, true))), Reporters.CreateCreateOrUpdateUserReporter(alice.Id, errors), Ct));
            Assert.Equal(properties, (await repository.TryGetUserByIdAsync(alice.Id, Reporters.CreateUserOperationReporter(alice.Id, errors), Ct))!.Properties);
            Assert.True(await repository.TryUpdateRolePropertiesAsync(seniors.Id, new RolePropertiesUpdateRequest(null, new SubjectPropertiesUpdateRequest(
                "night", true, new SubjectLocalSecurityUpdateRequest(true, null, null, null, true))), Reporters.CreateCreateOrUpdateRoleReporter(seniors.Id, errors), Ct));
        }

        using var fresh = await CreateAsync(); // new caches: read from AD
        var read = await fresh.TryGetServerPermissionsAsync(seniors.Id, Video, video, Ct);
        // Channels is compared element by element first. Copying read.Channels into the expected
        // record then lets record equality compare the other fields without comparing the
        // collection references.
        Assert.Equal(permissions.Channels, read!.Channels);
        Assert.Equal(permissions with { Channels = read.Channels }, read);
        Assert.Equal(AnalyticsServerPermissions.EventsHandling, await fresh.TryGetServerPermissionsAsync(seniors.Id, analyticsId, analytics, Ct));
        Assert.Equal(properties, (await fresh.TryGetUserByIdAsync(alice.Id, Reporters.CreateUserOperationReporter(alice.Id, errors), Ct))!.Properties);
        Assert.Equal("night", ((User)Assert.Single(await fresh.GetUsersByNameAsync("alic", Reporters.CreateUserGroupOperationReporter(null, errors), Ct)).Item).ProfileName);
        Assert.Equal(properties, (await fresh.TryGetRoleFullInfoAsync(seniors.Id, Reporters.CreateRoleOperationReporter(seniors.Id, errors), Ct))!.Description.Properties);
        // Returns the ids of the roles that held the analytics server; afterwards Seniors lists no
        // analytics servers.
        Assert.Equal([seniors.Id], await fresh.RemoveServerForAllRolesAsync(analyticsId, Reporters.CreateRepositoryReporter(errors), Ct));
        Assert.Empty((await fresh.TryGetAnalyticsServersAsync(seniors.Id, Reporters.CreateRoleOperationReporter(seniors.Id, errors), Ct))!);
        Assert.False(errors.HasErrors);
    }

    [Fact]
    public async Task UserRemovedFromAd_DisappearsAfterCacheUpdate()
    {
        using var repository = await CreateAsync();
        var errors = new ErrorsList();
        var groupReporter = Reporters.CreateUserGroupOperationReporter(null, errors);
        // carol's identity is taken from the tree before the deletion, while she still exists.
        var carol = (await repository.GetTreeItemAsync(null, groupReporter, Ct)).Users.Single(u => u.UserIdentity.UserName.Name == "carol").UserIdentity;
        // The entry is deleted over a separate raw connection, bypassing the repository, so the
        // repository's cache is left stale.
        Assert.True(new LdapConnectionsFactory(new(Domain), NullLogger.Instance).TryCreate(out var ldap));
        using (ldap)
            ldap!.SendRequest(new DeleteRequest($"CN=carol,OU=TestUsers,{Domain.RootDistinguishedName}"));

        Assert.Contains("carol", Names(await repository.GetTreeItemAsync(null, groupReporter, Ct))); // still cached
        UserIdentity? removed = null;
        // The handler is attached before the check so that it catches the removal event for carol.
        repository.UserRemoved += user => removed = user;
        await repository.CheckConnectedUserStillExist([carol.Id], Reporters.CreateUsersOperationReporter(errors), Ct);
        Assert.Equal(carol, removed);
        // The tree is checked again only after UpdateCacheAsync reloads it; the existence check
        // alone is not relied on to refresh the tree.
        await repository.UpdateCacheAsync(Ct);
        Assert.DoesNotContain("carol", Names(await repository.GetTreeItemAsync(null, groupReporter, Ct)));
        Assert.False(errors.HasErrors);
        // Once the cache has been updated, a lookup by id finds nothing.
        Assert.Null(await repository.TryGetUserByIdAsync(carol.Id, Reporters.CreateUserOperationReporter(carol.Id, errors), Ct));
    }
}
