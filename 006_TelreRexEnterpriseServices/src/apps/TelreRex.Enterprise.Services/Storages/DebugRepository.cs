/*
 * Serves a fixed, in-memory set of server and user records through the repository interfaces, so
 * code that depends on those interfaces can run without real storage. DebugServersRepository holds
 * two video server configurations and one analytics server configuration. The identifiers are
 * parsed once in the static constructor, and the configurations are built from them in the
 * instance constructor. Lookups compare against those stored identifiers. Every mutating call
 * leaves the data unchanged, reports through the supplied reporter and returns false or null.
 * DebugUsersRepository does the same for a single user and a single group, which are created with
 * fresh GUIDs per instance.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.Services.Storages
{
    /// <summary>
    /// Implements both the video and the analytics configuration repository on one object, so a
    /// single instance can be registered for both interfaces.
    /// </summary>
    public class DebugServersRepository :
        IVideoServersConfigurationRepository,
        IAnalyticsServersConfigurationRepository
    {
        /// <summary>
        /// Assigned only in the static constructor, which the runtime runs before the instance
        /// constructor reads it.
        /// </summary>
        internal static readonly VideoServerId Server107Id;
        private readonly VideoServerConfiguration _server107Configuration;
        /// <summary>
        /// A 65-byte buffer created with the instance and handed unchanged to the configuration;
        /// nothing in this class writes to it afterwards.
        /// </summary>
        private readonly byte[] _server107PublicKey = new byte[65];

        internal static readonly VideoServerId Server200Id;
        private readonly VideoServerConfiguration _server200Configuration;
        private readonly byte[] _server200PublicKey = new byte[65];

        /// <summary>
        /// None matches the behaviour below, where no add, update or remove call ever succeeds.
        /// </summary>
        public RepositoryCapabilities Capabilities { get; } = RepositoryCapabilities.None;

        /// <summary>
        /// The add and remove accessors do nothing, so subscribers are dropped and never called;
        /// since stored data never changes, there is nothing to raise.
        /// </summary>
        event Action<VideoServerId, VideoServerConfiguration> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerAdded
        {
            add { }
            remove { }
        }

        event Action<VideoServerId, VideoServerConfiguration, VideoServerConfiguration> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerUpdated
        {
            add { }
            remove { }
        }

        event Action<VideoServerId> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>.ServerRemoved
        {
            add { }
            remove { }
        }

        /// <summary>
        /// The analytics events are explicit implementations with empty accessors, for the same
        /// reason as the video events.
        /// </summary>
        event Action<AnalyticsServerId, AnalyticsServerConfiguration> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.ServerAdded
        {
            add { }
            remove { }
        }

        event Action<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerConfiguration> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.ServerUpdated
        {
            add { }
            remove { }
        }

        event Action<AnalyticsServerId> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.ServerRemoved
        {
            add { }
            remove { }
        }

        /// <summary>
        /// If any identifier fails to parse, the exception escapes type initialization, and every
        /// later use of the type then fails with a TypeInitializationException.
        /// </summary>
        static DebugServersRepository()
        {
            if(!VideoServerId.TryCreate("01801019009B54D84DFC46", out var id107))
            {
                throw new Exception();
            }
            Server107Id = id107;

            if(!VideoServerId.TryCreate("01101019006BCD97C12875", out var id200))
            {
                throw new Exception();
            }
            Server200Id = id200;

            // The analytics identifier is parsed here as well, so AnalyticsServerLocalId is set
            // before any constructor builds the local analytics configuration.
            if(!AnalyticsServerId.TryCreate("deadc0de-4f4c-4550-5244-4f4d35444556", out var lid))
            {
                throw new Exception();
            }
            AnalyticsServerLocalId = lid;
        }

        /// <summary>
        /// Builds all three configurations from the static identifiers, so lookups by those
        /// identifiers return these exact instances for the lifetime of the object.
        /// </summary>
        public DebugServersRepository()
        {
            _server107Configuration = new VideoServerConfiguration(Server107Id, _server107PublicKey, "<server-password>", "!107");
            _server200Configuration = new VideoServerConfiguration(Server200Id, _server200PublicKey, "<server-password>", "!200");
            // The analytics configuration points at a loopback address on port 5000, and its last
            // argument is passed as null.
            _analyticsServerLocalConfiguration = new AnalyticsServerConfiguration(AnalyticsServerLocalId,
                new ServerAddress(new Uri("http://localhost:5000")), 
                "<analytics-api-key>",
                null);
        }

        /// <summary>
        /// Returns the two video identities in a fixed order, 107 then 200, with each title read
        /// back from its stored configuration rather than repeated here.
        /// </summary>
        public Task<IReadOnlyList<VideoServerIdentity>> GetAllAsync(IRepositoryReporter reporter, CancellationToken cancellationToken)
        {
            return Task.FromResult<IReadOnlyList<VideoServerIdentity>>(new[]
            {
                new VideoServerIdentity(Server107Id, _server107Configuration.LastKnownTitle),
                new VideoServerIdentity(Server200Id, _server200Configuration.LastKnownTitle)
            } );
        }

        /// <summary>
        /// Matches only the two known identifiers. Any other value completes with null and does not
        /// call the reporter.
        /// </summary>
        public Task<VideoServerConfiguration?> TryGetServerConfigurationAsync(VideoServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            if(serverId == Server107Id)
            {
                return Task.FromResult<VideoServerConfiguration?>(_server107Configuration);
            }
            if(serverId == Server200Id)
            {
                return Task.FromResult<VideoServerConfiguration?>(_server200Configuration);
            }
            return Task.FromResult<VideoServerConfiguration?>(null);
        }

        /// <summary>
        /// Reports that the configuration already exists whatever cfg holds, even when its
        /// identifier is unknown, and never stores it.
        /// </summary>
        public Task<bool> TryAddServerConfigurationAsync(VideoServerConfiguration cfg, IAddConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.ConfigurationAlreadyExist();
            return Task.FromResult(false);
        }

        /// <summary>
        /// Reports ServerNotFound even when oldServerId is one of the two known identifiers,
        /// because identifiers here are fixed.
        /// </summary>
        public Task<bool> TryUpdateIdAsync(VideoServerId oldServerId, VideoServerId newServerId, IUpdateIdOnExistingConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.ServerNotFound();
            return Task.FromResult(false);
        }

        /// <summary>
        /// As with the other video updates, the server is reported missing for any identifier and
        /// the stored key is left unchanged.
        /// </summary>
        public Task<bool> TryUpdatePublicKeyAsync(VideoServerId videoServerId, byte[] publicKey, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.ServerNotFound();
            return Task.FromResult(false);
        }

        public Task<bool> TryUpdatePasswordAsync(VideoServerId videoServerId, string title, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.ServerNotFound();
            return Task.FromResult(false);
        }

        public Task<bool> TryUpdateLastKnownTitleAsync(VideoServerId videoServerId, string password, IServerConfigurationReporter reporter,
            CancellationToken cancellationToken)
        {
            reporter.ServerNotFound();
            return Task.FromResult(false);
        }

        /// <summary>
        /// Removal is refused for any identifier, so GetAllAsync keeps returning both video
        /// servers.
        /// </summary>
        public Task<bool> TryRemoveServerConfigurationAsync(VideoServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.ServerNotFound();
            return Task.FromResult(false);
        }

        /// <summary>
        /// Built in the instance constructor and returned by reference from the analytics lookup.
        /// </summary>
        readonly AnalyticsServerConfiguration _analyticsServerLocalConfiguration;
        internal static readonly AnalyticsServerId AnalyticsServerLocalId;

        /// <summary>
        /// Implemented explicitly because the video GetAllAsync has the same parameters, and C#
        /// cannot overload on return type alone.
        /// </summary>
        Task<IReadOnlyList<AnalyticsServerIdentity>> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>.GetAllAsync(IRepositoryReporter reporter,
            CancellationToken cancellationToken)
        {
            // Returns exactly one identity, built from the local identifier and the address and
            // title stored in its configuration.
            return Task.FromResult<IReadOnlyList<AnalyticsServerIdentity>>(new[]
            {
                new AnalyticsServerIdentity(
                    AnalyticsServerLocalId,
                    _analyticsServerLocalConfiguration.Address,
                    _analyticsServerLocalConfiguration.LastKnownTitle
                    ) 
            });
        }

        /// <summary>
        /// Analytics mutations report NotImplemented, naming the interface method via nameof,
        /// whereas the video mutations report ServerNotFound.
        /// </summary>
        public Task<bool> TryUpdateIdAsync(AnalyticsServerId oldServerId, AnalyticsServerId newServerId, IUpdateIdOnExistingConfigurationReporter reporter,
            CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IAnalyticsServersConfigurationRepository.TryUpdateIdAsync));
            return Task.FromResult(false);
        }

        public Task<bool> TryUpdatePasswordAsync(AnalyticsServerId serverId, string password, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IAnalyticsServersConfigurationRepository.TryUpdatePasswordAsync));
            return Task.FromResult(false);
        }

        public Task<bool> TryUpdateLastKnownTitleAsync(AnalyticsServerId serverId, string title, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IAnalyticsServersConfigurationRepository.TryUpdateLastKnownTitleAsync));
            return Task.FromResult(false);
        }

        public Task<bool> TryRemoveServerConfigurationAsync(AnalyticsServerId serverId, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IAnalyticsServersConfigurationRepository.TryRemoveServerConfigurationAsync));
            return Task.FromResult(false);
        }

        public Task<bool> TryUpdateUriAsync(AnalyticsServerId serverId, ServerAddress newServerAddress, IServerConfigurationReporter reporter,
            CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IAnalyticsServersConfigurationRepository.TryUpdateUriAsync));
            return Task.FromResult(false);
        }

        /// <summary>
        /// Returns the stored configuration only for AnalyticsServerLocalId. Other identifiers
        /// complete with null and no reporter call.
        /// </summary>
        public Task<AnalyticsServerConfiguration?> TryGetServerConfigurationAsync(AnalyticsServerId serverId,
            IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            if (serverId == AnalyticsServerLocalId)
            {
                return Task.FromResult<AnalyticsServerConfiguration?>(_analyticsServerLocalConfiguration);
            }
            return Task.FromResult<AnalyticsServerConfiguration?>(null);
        }

        /// <summary>
        /// Reports NotImplemented and stores nothing, so the analytics list stays at one entry.
        /// </summary>
        public Task<bool> TryAddServerConfigurationAsync(AnalyticsServerConfiguration cfg, IAddConfigurationReporter reporter,
            CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IAnalyticsServersConfigurationRepository.TryAddServerConfigurationAsync));
            return Task.FromResult(false);
        }

    }

    /// <summary>
    /// Exposes one user and one empty group as a minimal user tree. Lookups and authentication
    /// check against that user, and every change is rejected through the reporter.
    /// </summary>
    public class DebugUsersRepository : IUsersRepository
    {
        internal UserDescription User { get; }

        /// <summary>
        /// The only group, created with a new GUID in the constructor; the tree shows no user
        /// inside it.
        /// </summary>
        readonly UserGroupDescription _group;

        public UserRepositoryCapabilities Capabilities { get; } = UserRepositoryCapabilities.None;

        /// <summary>
        /// One static instance is returned for every empty-group and unknown-group result, so all
        /// callers receive the same object and the same lists.
        /// </summary>
        static readonly UserTreeNode EmptyResult = new(null, new List<UserDescription>(), new List<UserGroupDescription>());
        /// <summary>
        /// A null groupId yields the root, holding the user and the group side by side. The group's
        /// own id yields the shared empty node. Any other id yields the same empty node after
        /// UserGroupNotFound is reported.
        /// </summary>
        public Task<UserTreeNode> GetTreeItemAsync(UserGroupId? groupId, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
        {
            if(!groupId.HasValue)
            {
                return
                    Task.FromResult(new UserTreeNode(null, new[] { User }, new[] { _group }));
            }
            if(groupId == _group.Id)
            {
                return Task.FromResult(EmptyResult);
            }

            reporter.UserGroupNotFound();
            return Task.FromResult(EmptyResult);
        }

        /// <summary>
        /// Both identifiers come from Guid.NewGuid, so they differ between instances, and an id
        /// saved from one instance will not match another.
        /// </summary>
        public DebugUsersRepository()
        {
            // The user name is taken from the environment, so name lookups and authentication
            // succeed only for that name.
            User = new(
                new UserIdentity(new UserId(Guid.NewGuid()), UserName.CreateFromEnvironment()),
                new("enterprise", true, new(false, false, false, false, false)));

            _group = new(new UserGroupId(Guid.NewGuid()), "Test group");
        }

        /// <summary>
        /// Matches with IsApproximatelyEqual rather than exact equality; a miss returns null
        /// without calling the reporter.
        /// </summary>
        public Task<UserDescription?> TryGetUserByNameAsync(UserName login, IUserOperationReporter reporter, CancellationToken cancellationToken)
        {
            return Task.FromResult(login.IsApproximatelyEqual(User.UserIdentity.UserName)? User : null);
        }

        /// <summary>
        /// Compares against the GUID made in the constructor; any other id gives null, with no
        /// reporter call.
        /// </summary>
        public Task<UserDescription?> TryGetUserByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
        {
            return Task.FromResult(User.UserIdentity.Id == userId? User: null);
        }

        public Task<UserIdentity?> TryGetUserIdentityByIdAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
        {
            return Task.FromResult(User.UserIdentity.Id == userId ? User.UserIdentity : null);
        }

        /// <summary>
        /// The accessors discard handlers; the user is never removed or changed, so there is
        /// nothing to raise.
        /// </summary>
        public event Action<UserIdentity>? UserRemoved
        {
            add { }
            remove { }
        }

        public event Action<UserDescription>? UserPropertiesChanged
        {
            add { }
            remove { }
        }

        public event Action<UserLocalSecurity>? UserLocalSecurityChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Reports a name clash for whatever name is passed and never creates a user.
        /// </summary>
        public Task<UserDescription?> TryAddUserAsync(UserName name, string password, UserGroupId? groupId, string profileName, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
        {
            reporter.UserWithTheSameNameAlreadyExist(name);
            return Task.FromResult<UserDescription?>(null);
        }

        /// <summary>
        /// Reports UserNotFound even for the existing user's id, so its properties cannot change.
        /// </summary>
        public Task<bool> TryUpdateUserAsync(UserId userId, UserPropertiesUpdateRequest userProperties, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
        {
            reporter.UserNotFound();
            return Task.FromResult(false);
        }

        public Task<bool> TryDeleteUserAsync(UserId userId, IUserOperationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.UserNotFound();
            return Task.FromResult(false);
        }

        /// <summary>
        /// Succeeds only when the login matches the environment user name under
        /// IsApproximatelyEqual and the password equals the fixed literal. On failure it returns
        /// null without reporting.
        /// </summary>
        public Task<UserIdentity?> TryAuthenticateAsync(UserName login, string password, IUserOperationReporter reporter, CancellationToken cancellationToken)
        {
            return Task.FromResult(login.IsApproximatelyEqual(User.UserIdentity.UserName) && password == "testPassword" ? User.UserIdentity : null);
        }

        /// <summary>
        /// Group management reports NotImplemented, so the tree always keeps exactly one group.
        /// </summary>
        public Task<UserGroupDescription?> TryAddUserGroupAsync(string name, UserGroupId? parentGroupId, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IUsersRepository.TryAddUserGroupAsync));
            return Task.FromResult<UserGroupDescription?>(null);
        }

        public Task<bool> TryUpdateUserGroupAsync(UserGroupId groupId, UserGroupProperties properties, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IUsersRepository.TryUpdateUserGroupAsync));
            return Task.FromResult(false);
        }

        public Task<bool> TryDeleteUserGroupAsync(UserGroupId groupId, IDeleteUserGroupReporter reporter, CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IUsersRepository.TryDeleteUserGroupAsync));
            return Task.FromResult(false);
        }

        /// <summary>
        /// Nothing is cached, so the task completes at once.
        /// </summary>
        public Task UpdateCacheAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports NotImplemented and returns an empty sequence rather than null, so callers can
        /// enumerate the result without a null check.
        /// </summary>
        public Task<IEnumerable<TreeItem<Entity>>> GetUsersByNameAsync(string filter, IUserGroupOperationReporter reporter, CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IUsersRepository.GetUsersByNameAsync));
            return Task.FromResult(Enumerable.Empty<TreeItem<Entity>>());
        }

        /// <summary>
        /// Completes at once without checking any identifiers or reporting anything, so no
        /// connected user is ever treated as gone.
        /// </summary>
        public Task CheckConnectedUserStillExist(IReadOnlyList<UserId> connectedUsers, IUsersOperationReporter reporter, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports NotImplemented and returns false, so the user stays outside the group.
        /// </summary>
        public Task<bool> TryMoveUserToGroupAsync(UserId userId, UserGroupId groupId, IMoveUserToGroupReporter reporter, CancellationToken cancellationToken)
        {
            reporter.NotImplemented(nameof(IUsersRepository.TryMoveUserToGroupAsync));
            return Task.FromResult(false);
        }
    }
}
