/*
 * Serves an admin-only HTTP API for the events-handling configuration: groups, the role entries
 * inside each group, and each group's triggers. Every action makes a fresh ErrorsList, wraps it in
 * a reporter from the reporters factory and calls one Try* method on the config storage. A null or
 * false result is treated as failure, and errors.BuildResult() turns whatever the reporter
 * collected into the response. On success, domain objects are mapped to the SDK types: role names
 * come from one batched call to the roles repository, and channel and server titles come from the
 * titles cache. Only analytics-server triggers and channels can be mapped.
 */
using System.Collections.Immutable;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Microsoft.FeatureManagement.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using AnalyticsEventTrigger = TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi.AnalyticsEventTrigger;
using RoleEntry = TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi.RoleEntry;
using Group = TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi.Group;

namespace TelreRex.Enterprise.Api.EventsHandling
{
    using Domain.Infrastructure;

    /// <summary>
    /// The route takes the controller name, so every action lives under
    /// api/eventsHandling/config/Groups. A caller must authenticate with the Bearer or Negotiate
    /// scheme and pass the admin policy. The FeatureGate blocks every action unless the
    /// "EventsHandling" feature flag is enabled.
    /// </summary>
    [ApiController]
    [Route("api/eventsHandling/config/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer,Negotiate", Policy = "AdminRoleRequirements")]
    [FeatureGate("EventsHandling")]
    [SwaggerTag("EventsHandlingConfig")]
    public sealed class GroupsController : ControllerBase
    {
        /// <summary>
        /// Store for groups, role entries and triggers. Every action's success or failure comes
        /// from the Try* call made on it.
        /// </summary>
        private readonly IEventsHandlingConfigStorage _configStorage;
        /// <summary>
        /// Used only by CollectRolesNames, to turn role ids into display names.
        /// </summary>
        private readonly IRolesRepository _rolesRepository;
        /// <summary>
        /// Injected as the typed factory but kept through this interface. Besides creating
        /// reporters, it supplies the Localization texts used for placeholders and unsupported-type
        /// messages.
        /// </summary>
        private readonly IWebApiReportersFactory _reportersFactory;
        /// <summary>
        /// Gives server and channel titles when trigger channels are mapped to SDK identities.
        /// </summary>
        private readonly ITitlesCache<AnalyticsServerId> _titlesCache;

        /// <summary>
        /// All four dependencies come from DI. The reporters factory is the one typed to this
        /// controller.
        /// </summary>
        public GroupsController(IEventsHandlingConfigStorage configStorage,
                                IRolesRepository rolesRepository,
                                ITitlesCache<AnalyticsServerId> titlesCache,
                                ITypedWebApiReportersFactory<GroupsController> reportersFactory)
        {
            _configStorage = configStorage;
            _rolesRepository = rolesRepository;
            _titlesCache = titlesCache;
            _reportersFactory = reportersFactory;
        }

        /// <summary>
        /// Lists the identities of all groups. A storage failure comes back as null and is answered
        /// from the collected errors. An empty list is a normal 200 response with [].
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IReadOnlyList<ConfigGroupIdentity>>> GetGroupsAsync(CancellationToken cancellationToken)
        {
            var errors = new ErrorsList();
            // This reporter has no group context, unlike the per-group actions below. With a using
            // declaration it is disposed only when the method exits, after the return value has
            // been built.
            using var reporter = _reportersFactory.CreateRepositoryReporter(errors);
            IReadOnlyList<ConfigGroupIdentity> names = await _configStorage
                                                              .TryGetGroupsNamesAsync(reporter, cancellationToken);

            // Null means the storage call failed, so the errors the reporter gathered become the
            // result instead of Ok.
            return (names == null) ? errors.BuildResult() : Ok(names);
        }

        /// <summary>
        /// Returns one group with its roles and triggers. The roles need a second lookup, because
        /// the stored group holds only role ids.
        /// </summary>
        [HttpGet("{groupId}")]
        public async Task<ActionResult<Group>> GetGroupAsync([FromRoute] ConfigGroupId groupId,
                                                             CancellationToken        cancellationToken)
        {
            var errors   = new ErrorsList();
            // The reporter is bound to groupId, so any error it records carries the group it
            // refers to.
            using var reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
            ConfigGroup configGroup = await _configStorage.TryGetGroupAsync(groupId, reporter, cancellationToken);
            if (configGroup == null) { return errors.BuildResult(); }

            // All role names are fetched in one batch before mapping. If this lookup fails, the
            // request still succeeds and each role is shown with the deleted-role placeholder.
            IDictionary<RoleId, string> rolesNames =
                await CollectRolesNames(configGroup.Roles.Select(r => r.RoleId)
                                                         .ToList(),
                                        cancellationToken
                                       );

            return Ok(Convert(configGroup, rolesNames));
        }

        /// <summary>
        /// Creates a group from the name in the body. BindRequired makes model binding reject a
        /// request with no body. The reply is built the same way as in GetGroupAsync, from whatever
        /// roles and triggers the returned group holds.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<Group>> AddGroupAsync([FromBody, BindRequired] AddGroupRequest request,
                                                             CancellationToken                         cancellationToken)
        {
            var errors   = new ErrorsList();
            // No group id exists yet, so the add-specific reporter is created without one.
            using var reporter = _reportersFactory.CreateAddConfigGroupOperationReporter(errors);
            ConfigGroup configGroup = await _configStorage.TryAddGroupAsync(request.Name,
                                                                            reporter,
                                                                            cancellationToken
                                                                           );

            if (configGroup == null) { return errors.BuildResult(); }

            IDictionary<RoleId, string> rolesNames =
                await CollectRolesNames(configGroup.Roles.Select(r => r.RoleId)
                                                         .ToList(),
                                        cancellationToken
                                       );

            return Ok(Convert(configGroup, rolesNames));
        }

        /// <summary>
        /// Only the group name can be patched. The reply is the group identity, not the full group
        /// with roles and triggers.
        /// </summary>
        [HttpPatch("{groupId}")]
        public async Task<ActionResult<ConfigGroupIdentity>> UpdateGroupAsync([FromRoute] ConfigGroupId      groupId,
                                                                               [FromBody, BindRequired] UpdateGroupRequest request,
                                                                               CancellationToken cancellationToken)
        {
            // A body with no name changes nothing. The request is answered as not modified before
            // any reporter is created or storage is touched.
            if (request.Name == null) { return ErrorsFactory.NotModified(_reportersFactory.Localization); }

            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
            ConfigGroupIdentity identity = await _configStorage.TryUpdateGroupAsync(groupId,
                                                                                    request.Name,
                                                                                    reporter,
                                                                                    cancellationToken
                                                                                   );

            return (identity == null) ? errors.BuildResult() : Ok(identity);
        }

        /// <summary>
        /// Deletes a group and answers 204 No Content on success. On failure it answers with the
        /// reported errors.
        /// </summary>
        [HttpDelete("{groupId}")]
        public async Task<ActionResult> RemoveGroupAsync([FromRoute] ConfigGroupId groupId,
                                                         CancellationToken        cancellationToken)
        {
            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
            bool removed = await _configStorage.TryRemoveGroupAsync(groupId,
                                                                    reporter,
                                                                    cancellationToken
                                                                   );

            return removed ? NoContent() : errors.BuildResult();
        }

        /// <summary>
        /// Lists the group's role entries with their names resolved.
        /// Domain.EventsHandling.RoleEntry is spelled out in full because the plain name RoleEntry
        /// is aliased to the SDK type.
        /// </summary>
        [HttpGet("{groupId}/Roles")]
        public async Task<ActionResult<IReadOnlyList<RoleEntry>>> GetGroupRolesAsync([FromRoute] ConfigGroupId groupId,
                                                                                     CancellationToken        cancellationToken)
        {
            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
            IReadOnlyList<Domain.EventsHandling.RoleEntry> roles =
                await _configStorage.TryGetGroupRolesAsync(groupId, reporter, cancellationToken);

            if (roles == null) { return errors.BuildResult(); }

            IDictionary<RoleId, string> rolesNames =
                await CollectRolesNames(roles.Select(r => r.RoleId)
                                             .ToList(),
                                        cancellationToken
                                       );

            // Every entry is mapped against the same dictionary, so a role missing from it gets
            // the placeholder name and the rest still show.
            return Ok(roles.Select(r => Convert(r, rolesNames))
                           .ToList()
                     );
        }

        /// <summary>
        /// Adds a role to a group. The role id from the body is passed to the reporter as well, so
        /// errors name both the group and the role.
        /// </summary>
        [HttpPost("{groupId}/Roles")]
        public async Task<ActionResult<RoleEntry>> AddRoleToGroupAsync([FromRoute]            ConfigGroupId    groupId,
                                                                       [FromBody, BindRequired] AddRoleRequest request,
                                                                       CancellationToken        cancellationToken)
        {
            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateAddRoleEntryReporter(groupId, request.RoleId, errors);
            // The route group id and the body are merged into one domain request by the Convert
            // overload for AddRoleRequest.
            Domain.EventsHandling.RoleEntry role =
                await _configStorage.TryAddRoleToGroupAsync(Convert(groupId, request),
                                                            reporter,
                                                            cancellationToken
                                                           );

            if (role == null) { return errors.BuildResult(); }

            // Only the single added role needs a name, so a one-element array is passed instead of
            // a list built from a collection.
            IDictionary<RoleId, string> rolesNames =
                await CollectRolesNames(new[] { role.RoleId }, cancellationToken);

            return Ok(Convert(role, rolesNames));
        }

        /// <summary>
        /// Partly updates one role entry, identified by the two route values. The body carries only
        /// the fields to change.
        /// </summary>
        [HttpPatch("{groupId}/Roles/{roleId}")]
        public async Task<ActionResult<RoleEntry>> UpdateRoleInGroupAsync([FromRoute]            ConfigGroupId      groupId,
                                                                          [FromRoute]            RoleId roleId,
                                                                          [FromBody, BindRequired] UpdateRoleRequest request,
                                                                          CancellationToken        cancellationToken)
        {
            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateRoleEntryOperationReporter(groupId, roleId, errors);
            Domain.EventsHandling.RoleEntry role
                = await _configStorage.TryUpdateRoleInGroupAsync(Convert(groupId, roleId, request),
                                                                 reporter,
                                                                 cancellationToken
                                                                );

            if (role == null) { return errors.BuildResult(); }

            IDictionary<RoleId, string> rolesNames =
                await CollectRolesNames(new[] { role.RoleId }, cancellationToken);

            return Ok(Convert(role, rolesNames));
        }

        /// <summary>
        /// Removes a role entry from a group and answers 204 No Content on success.
        /// </summary>
        [HttpDelete("{groupId}/Roles/{roleId}")]
        public async Task<ActionResult> RemoveRoleFromGroupAsync([FromRoute] ConfigGroupId groupId,
                                                                 [FromRoute] RoleId  roleId,
                                                                 CancellationToken       cancellationToken)
        {
            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateRoleEntryOperationReporter(groupId, roleId, errors);
            bool removed = await _configStorage
                                .TryRemoveRoleFromGroupAsync(groupId, roleId, reporter, cancellationToken);

            return removed ? NoContent() : errors.BuildResult();
        }

        /// <summary>
        /// Lists the group's triggers in SDK form. The mapping reads the titles cache, and if a
        /// channel is not an analytics-server channel, Convert throws instead of reporting through
        /// the errors list.
        /// </summary>
        [HttpGet("{groupId}/Triggers")]
        public async Task<ActionResult<IReadOnlyList<EventTrigger>>> GetGroupTriggersAsync([FromRoute] ConfigGroupId groupId,
                                                                                           CancellationToken        cancellationToken)
        {
            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateConfigGroupOperationReporter(groupId, errors);
            IReadOnlyList<Domain.EventsHandling.Trigger> triggers =
                await _configStorage.TryGetGroupTriggersAsync(groupId, reporter, cancellationToken);

            return (triggers == null)
                       ? errors.BuildResult()
                       : Ok(triggers.Select(t => Convert(t, _titlesCache, _reportersFactory.Localization))
                                    .ToList()
                           );
        }

        /// <summary>
        /// Returns a single trigger. Storage is queried by triggerId alone; groupId only gives the
        /// reporter its context.
        /// </summary>
        [HttpGet("{groupId}/Triggers/{triggerId}")]
        public async Task<ActionResult<EventTrigger>> GetGroupTriggerAsync([FromRoute] ConfigGroupId groupId,
                                                                           [FromRoute] TriggerId triggerId,
                                                                           CancellationToken       cancellationToken)
        {
            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateTriggerOperationReporter(groupId, triggerId, errors);
            Domain.EventsHandling.Trigger trigger =
                await _configStorage.TryGetGroupTriggerAsync(triggerId, reporter, cancellationToken);

            // On success the EventTrigger is returned directly. ActionResult<T> converts it
            // implicitly into a 200 response.
            return trigger == null
                       ? errors.BuildResult()
                       : Convert(trigger, _titlesCache, _reportersFactory.Localization);
        }

        /// <summary>
        /// The body is polymorphic, and only the analytics-server subtype is handled. Any other
        /// subtype gets a 400 whose message fills UnsupportedTypeTemplate with the runtime type
        /// name.
        /// </summary>
        [HttpPost("{groupId}/Triggers")]
        public async Task<ActionResult<EventTrigger>> AddTriggerToGroupAsync(
            [FromRoute]            ConfigGroupId       groupId,
            [FromBody, BindRequired] AddEventTriggerRequest request,
            CancellationToken cancellationToken)
        {
            // The reporter and errors list exist only inside this branch, because only this
            // request type reaches storage.
            if (request is AddAnalyticsServerEventTriggerRequest analyticsServerRequest)
            {
                var errors   = new ErrorsList();
                using var reporter = _reportersFactory.CreateAddTriggerReporter(groupId, errors);
                // The body is turned into the domain add request first; its channels must be
                // present, since that Convert does not check them for null.
                Domain.EventsHandling.AnalyticsEventTrigger trigger =
                    await _configStorage.TryAddTriggerToGroupAsync(groupId,
                                                                   Convert(analyticsServerRequest),
                                                                   reporter,
                                                                   cancellationToken
                                                                  );

                return trigger == null
                           ? errors.BuildResult()
                           : Convert(trigger, _titlesCache, _reportersFactory.Localization);
            }

            // For example, a request whose runtime type is named Foo is formatted into the
            // localized template with "Foo" as the argument.
            return ErrorsFactory.BadRequestResult(string.Format(_reportersFactory.Localization.UnsupportedTypeTemplate,
                                                                request.GetType()
                                                                       .Name
                                                               )
                                                 );
        }

        /// <summary>
        /// Partly updates a trigger. As with adding, only the analytics-server request subtype is
        /// handled and any other gets a 400.
        /// </summary>
        [HttpPatch("{groupId}/Triggers/{triggerId}")]
        public async Task<ActionResult<EventTrigger>> UpdateTriggerAsync(
            [FromRoute]            ConfigGroupId        groupId,
            [FromRoute]            TriggerId triggerId,
            [FromBody, BindRequired] UpdateEventTriggerRequest request,
            CancellationToken cancellationToken)
        {
            if (request is UpdateAnalyticsServerEventTriggerRequest analyticsServerRequest)
            {
                var errors   = new ErrorsList();
                using var reporter = _reportersFactory.CreateTriggerOperationReporter(groupId, triggerId, errors);
                // As in GetGroupTriggerAsync, storage finds the trigger by triggerId only; groupId
                // goes to the reporter.
                Domain.EventsHandling.AnalyticsEventTrigger trigger =
                    await _configStorage.TryUpdateTriggerAsync(triggerId,
                                                               Convert(analyticsServerRequest),
                                                               reporter,
                                                               cancellationToken
                                                              );

                return trigger == null
                           ? errors.BuildResult()
                           : Convert(trigger, _titlesCache, _reportersFactory.Localization);
            }

            // Same unsupported-type reply as in AddTriggerToGroupAsync, built from the runtime
            // type name of the body.
            return ErrorsFactory.BadRequestResult(string.Format(_reportersFactory.Localization.UnsupportedTypeTemplate,
                                                                request.GetType()
                                                                       .Name));
        }

        /// <summary>
        /// Deletes a trigger. Unlike the trigger get and update calls, both groupId and triggerId
        /// are passed to storage.
        /// </summary>
        [HttpDelete("{groupId}/Triggers/{triggerId}")]
        public async Task<ActionResult> RemoveTriggerFromGroupAsync([FromRoute] ConfigGroupId groupId,
                                                                    [FromRoute] TriggerId triggerId,
                                                                    CancellationToken       cancellationToken)
        {
            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateTriggerOperationReporter(groupId, triggerId, errors);
            bool removed = await _configStorage.TryRemoveAnalyticsTriggerFromGroupAsync(groupId,
                                                                                        triggerId,
                                                                                        reporter,
                                                                                        cancellationToken
                                                                                       );

            return removed ? NoContent() : errors.BuildResult();
        }

        /// <summary>
        /// Resolves role ids to names with one repository call. It has its own ErrorsList, which
        /// nothing reads, so a failed lookup is reported at error level through the reporter but
        /// never reaches the HTTP response.
        /// </summary>
        private async Task<IDictionary<RoleId, string>> CollectRolesNames(IReadOnlyList<RoleId> ids,
                                                                          CancellationToken     cancellationToken)
        {
            var errors   = new ErrorsList();
            using var reporter = _reportersFactory.CreateRolesOperationReporter(errors, LogLevel.Error);
            IDictionary<RoleId, string> rolesNames =
                await _rolesRepository.TryGetRolesNamesAsync(ids, reporter, cancellationToken);

            // A null result becomes an empty immutable dictionary, so callers never get null.
            // Every role then falls back to the deleted-role placeholder.
            return rolesNames ?? ImmutableDictionary<RoleId, string>.Empty;
        }

        /// <summary>
        /// Maps a whole group. Roles use the prepared name dictionary and triggers go through the
        /// static trigger mapper with the shared cache and localization.
        /// </summary>
        private Group Convert(ConfigGroup configGroup, IDictionary<RoleId, string> rolesNames)
        {
            return new Group(configGroup.Id,
                             configGroup.Name,
                             configGroup.Roles.Select(r => Convert(r, rolesNames))
                                        .ToList(),
                             configGroup.Triggers.Select(t => Convert(t, _titlesCache, _reportersFactory.Localization))
                                        .ToList()
                            );
        }

        private RoleEntry Convert(Domain.EventsHandling.RoleEntry role, IDictionary<RoleId, string> rolesNames)
        {
            // A role id with no entry in the dictionary gets the localized RoleIsDeleted text in
            // square brackets. If that text were "deleted", the name would be "[deleted]".
            string roleName = rolesNames.TryGetValue(role.RoleId, out string name)
                                  ? name
                                  : "[" + _reportersFactory.Localization.RoleIsDeleted + "]";

            return new RoleEntry(role.RoleId,
                                 roleName,
                                 role.Priority,
                                 role.EscalateTimes
                                );
        }

        /// <summary>
        /// Maps a domain trigger to its SDK form. The identity and channels are built before the
        /// switch, so a bad channel throws even for a trigger that would map to
        /// InvalidEventTrigger.
        /// </summary>
        private static EventTrigger Convert(Domain.EventsHandling.Trigger            trigger,
                                            ITitlesCache<AnalyticsServerId> titlesCache,
                                            ILocalization                   localization)
        {
            var identity = new TriggerIdentity(trigger.Id, trigger.Name);
            IReadOnlyList<ChannelIdentity> channels =
                Convert(trigger.Channels, titlesCache);

            switch (trigger)
            {
                // A trigger the domain already marks as invalid keeps its own error text.
                case InvalidTrigger invalidTrigger:

                    return new InvalidEventTrigger(invalidTrigger.Error,
                                                   identity,
                                                   channels,
                                                   trigger.Severity,
                                                   trigger.SilenceTime,
                                                   trigger.ToDoList
                                                  );
                // The analytics subtype adds its event kind and expression. The remaining fields
                // are common to every trigger.
                case Domain.EventsHandling.AnalyticsEventTrigger analyticsEventTrigger:

                    return new AnalyticsEventTrigger(identity,
                                                     channels,
                                                     analyticsEventTrigger.EventKind,
                                                     analyticsEventTrigger.Expression,
                                                     trigger.Severity,
                                                     trigger.SilenceTime,
                                                     trigger.ToDoList
                                                    );
                // Any other trigger subtype is still listed, as an InvalidEventTrigger with a
                // localized unsupported-type message, so one unknown kind does not fail the whole
                // list.
                default:

                    return new InvalidEventTrigger(string.Format(localization.UnsupportedTypeTemplate,
                                                                 trigger.GetType()
                                                                        .Name
                                                                ),
                                                   identity,
                                                   channels,
                                                   trigger.Severity,
                                                   trigger.SilenceTime,
                                                   trigger.ToDoList
                                                  );
            }
        }

        /// <summary>
        /// Turns domain channel ids into SDK identities. Each one carries the server id, the
        /// channel index, and both titles read from the titles cache.
        /// </summary>
        private static IReadOnlyList<ChannelIdentity> Convert(IReadOnlyList<IChannelId> channels,
                                                              ITitlesCache<AnalyticsServerId> titlesCache)
        {
            return channels
                  .Select(c =>
                          {
                              switch (c)
                              {
                                  // The only supported channel kind. The server title is looked up
                                  // by server id, and the channel title by the full channel id.
                                  case ChannelId<AnalyticsServerId> analyticsServerChannelId:

                                      return new AnalyticsServerChannelIdentity(analyticsServerChannelId.ServerId,
                                                                                analyticsServerChannelId.Index,
                                                                                titlesCache
                                                                                    .GetServerTitle(analyticsServerChannelId.ServerId),
                                                                                titlesCache.GetChannelTitle(analyticsServerChannelId)
                                                                               );
                                  default:

                                      // Unknown channel kinds throw ArgumentOutOfRangeException.
                                      // Nothing in this controller catches it, so the exception
                                      // leaves the request unhandled.
                                      throw new ArgumentOutOfRangeException(nameof(c));
                              }
                          }
                         )
                  .ToList();
        }

        /// <summary>
        /// Copies the add-trigger body into the domain request field by field, converting only the
        /// channel list.
        /// </summary>
        private static Domain.EventsHandling.AddAnalyticsEventTriggerRequest Convert(AddAnalyticsServerEventTriggerRequest request)
        {
            return new Domain.EventsHandling.AddAnalyticsEventTriggerRequest(request.Name,
                                                                             Convert(request.Channels),
                                                                             request.EventKind,
                                                                             request.Expression,
                                                                             request.Severity,
                                                                             request.SilenceTime,
                                                                             request.ToDoListId
                                                                            );
        }

        /// <summary>
        /// Copies the update body into the domain request. Fields absent from the body are passed
        /// on as they are, so storage receives the nulls.
        /// </summary>
        private static Domain.EventsHandling.UpdateAnalyticsEventTriggerRequest Convert(UpdateAnalyticsServerEventTriggerRequest request)
        {
            return new Domain.EventsHandling.UpdateAnalyticsEventTriggerRequest(request.Name,
                                                                                (request.Channels != null)
                                                                                    ? Convert(request.Channels)
                                                                                    : null,
                                                                                request.EventKind,
                                                                                request.Expression,
                                                                                request.Severity,
                                                                                request.SilenceTime,
                                                                                request.ToDoListId
                                                                               );
        }

        /// <summary>
        /// The reverse of the channel mapper above: turns SDK channel ids from request bodies into
        /// domain ChannelId&lt;AnalyticsServerId&gt; values.
        /// </summary>
        private static IReadOnlyList<IChannelId> Convert(IReadOnlyList<ChannelId> channels)
        {
            return channels.Select(c =>
                                   {
                                       switch (c)
                                       {
                                           case AnalyticsServerChannelId analyticsServerChannelId:

                                               return new ChannelId<AnalyticsServerId>(analyticsServerChannelId.ServerId,
                                                                                       analyticsServerChannelId.Index
                                                                                      );
                                           default:

                                               // Any other SDK channel id type throws
                                               // ArgumentOutOfRangeException, which is not turned
                                               // into an error result.
                                               throw new ArgumentOutOfRangeException(nameof(c));
                                       }
                                   }
                                  )
                           .ToList();
        }

        /// <summary>
        /// Builds the domain add request from the route group id, the body's role id and its four
        /// escalation values. request.EscalateTimes is read without a null check, so the body must
        /// carry it.
        /// </summary>
        private static Domain.EventsHandling.AddRoleEntryRequest Convert(ConfigGroupId          groupId,
                                                                        AddRoleRequest request)
        {
            return new Domain.EventsHandling.AddRoleEntryRequest(groupId,
                                                                 request.RoleId,
                                                                 new Domain.Shared.EventsHandling.EscalateTimes(request.EscalateTimes.Low,
                                                                                                                request.EscalateTimes.Medium,
                                                                                                                request.EscalateTimes.High,
                                                                                                                request.EscalateTimes.
                                                                                                                       Critical
                                                                                                               )
                                                                );
        }

        /// <summary>
        /// Builds the domain update request from both route ids and the body. The priority is
        /// passed as given, and escalation times are included only when the body has them.
        /// </summary>
        private static Domain.EventsHandling.UpdateRoleEntryRequest Convert(ConfigGroupId                    groupId,
                                                                            RoleId             roleId,
                                                                            UpdateRoleRequest request)
        {
            // Stays null unless the body supplies escalation times, so the domain request gets
            // null rather than an object made from absent values.
            Domain.EventsHandling.UpdateEscalateTimesRequest? escalateTimes = null;
            if (request.EscalateTimes != null)
            {
                // The same four levels as in the add request, wrapped in the update-specific
                // domain type.
                escalateTimes = new Domain.EventsHandling.UpdateEscalateTimesRequest(request.EscalateTimes.Low,
                                                                                     request.EscalateTimes.Medium,
                                                                                     request.EscalateTimes.High,
                                                                                     request.EscalateTimes.Critical
                                                                                    );
            }

            return new Domain.EventsHandling.UpdateRoleEntryRequest(groupId,
                                                                    roleId,
                                                                    request.Priority,
                                                                    escalateTimes
                                                                   );
        }
    }
}
