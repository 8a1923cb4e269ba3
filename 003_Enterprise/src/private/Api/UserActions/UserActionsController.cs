/*
 * Serves an admin-only endpoint that returns a log of user actions. The request's fields and
 * filter objects are turned into calls on a repository filter builder, and problems found while
 * building the query go into an errors list through a reporter. If any errors are recorded, they
 * are returned in place of data. Otherwise each stored action is converted to its SDK form using
 * the title and component-description caches, and actions that convert to null are left out.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.SDK.API.UserActionsApi;
using UserAction = TelreRex.Enterprise.SDK.API.UserActionsApi.UserAction;

namespace TelreRex.Enterprise.Api.UserActions;

/// <summary>
/// Callers may authenticate with either the Bearer or the Negotiate scheme, and must also satisfy
/// the named admin policy.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer,Negotiate", Policy = "AdminRoleRequirements")]
[ApiController]
[Route("api/[controller]")]
public sealed class UserActionsController : ControllerBase
{
    /// <summary>
    /// The two caches are only passed on to the converter built for each request; the repository is
    /// queried once per call.
    /// </summary>
    private readonly IUserActionsRepository _userActionsRepository;
    private readonly ITitlesCache<VideoServerId> _titlesCache;
    private readonly IVideoServersComponentsDescriptionsCache _componentsDescriptionsCache;
    private readonly IWebApiReportersFactory _reportersFactory;

    public UserActionsController(IUserActionsRepository userActionsRepository,
        ITitlesCache<VideoServerId> titlesCache,
        IVideoServersComponentsDescriptionsCache componentsDescriptionsCache,
        ITypedWebApiReportersFactory<UserActionsController> reportersFactory)
    {
        _userActionsRepository = userActionsRepository;
        _titlesCache = titlesCache;
        _componentsDescriptionsCache = componentsDescriptionsCache;
        // The typed factory is stored under the untyped interface, which the assignment shows it
        // implements.
        _reportersFactory = reportersFactory;
    }

    /// <summary>
    /// The filters come from a required request body, so a POST without a body fails model binding
    /// before this method runs.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<IReadOnlyList<UserAction>>> GetActionsAsync(
        [FromBody][BindRequired] GetEventsRequest getEventsRequest)
    {
        var errors = new ErrorsList(16);

        // The reporter writes into errors and is disposed when the method returns, after the query
        // and all conversions.
        using var filterReporter = _reportersFactory.CreateQueryBuilderReporter(errors);

        // The lambda only configures the builder; the repository decides when to run it and uses
        // filterReporter for any problems.
        var l = await _userActionsRepository.GetAllAsync(filterBuilder =>
        {
            if (getEventsRequest.ServerId != null)
                filterBuilder.FilterByServer(getEventsRequest.ServerId);

            if (getEventsRequest.UserName != null)
                filterBuilder.FilterByUser(getEventsRequest.UserName);

            // A user name and a user id may both be set, and then both user filters are applied.
            if (getEventsRequest.UserId.HasValue)
                filterBuilder.FilterByUser(getEventsRequest.UserId.Value);

            // Surrounding whitespace is trimmed before filtering, so " abc " is matched as "abc".
            if (getEventsRequest.UserAddress != null)
                filterBuilder.FilterByAddress(getEventsRequest.UserAddress.Trim());

            if (getEventsRequest.Start.HasValue)
                filterBuilder.FilterByStart(getEventsRequest.Start.Value);

            if (getEventsRequest.End.HasValue)
                filterBuilder.FilterByEnd(getEventsRequest.End.Value);

            // With no filter list, only the scalar filters above are applied.
            if (getEventsRequest.Filters == null) return;

            foreach (var filter in getEventsRequest.Filters)
                switch (filter)
                {
                    case UserFailedToLoginActionFilter:
                        filterBuilder.IncludeLoginFails();
                        break;
                    case UserLoggedInActionFilter:
                        filterBuilder.IncludeLogins();
                        break;
                    case UserLoggedOutActionFilter:
                        filterBuilder.IncludeLogouts();
                        break;
                    case UserWatchedChannelsInRealtimeActionFilter f:
                        filterBuilder.IncludeRealtimeWatching(f.ServerId, f.Channels);
                        break;
                    case UserWatchedChannelsInArchiveActionFilter f:
                        filterBuilder.IncludeArchiveWatching(f.ServerId, f.Channels, f.Range);
                        break;
                    case UserExportedChannelsActionFilter f:
                        filterBuilder.IncludeExports(f.ServerId, f.Channels, f.Range);
                        break;
                    case UserControlledCameraActionFilter f:
                        filterBuilder.IncludePtz(f.ServerId, f.Channels);
                        break;
                    case UserSwitchedOutPinActionFilter f:
                        filterBuilder.IncludePinsSwitching(f.ServerId, f.Channel, f.Pin, f.State);
                        break;
                    case UserRanEventActionFilter f:
                        filterBuilder.IncludeEventsRaising(f.ServerId, f.EventId);
                        break;
                    case UserGotServersLogActionFilter f:
                        filterBuilder.IncludeLogsRequests(f.ServerId, f.Range);
                        break;
                    case UserTookSnapshootActionFilter f:
                        filterBuilder.IncludeSnapshoots(f.ServerId, f.Channels, f.SnapshootTime);
                        break;
                    // A filter subtype not listed here aborts the query, and the reporter records
                    // its runtime type.
                    default:
                        filterBuilder.Abort(r => r.UnsupportedType(filter.GetType()));
                        break;
                }
        }, filterReporter, HttpContext.RequestAborted);

        // Any recorded error ends the request here, and no conversion runs.
        if (errors.HasErrors) return errors.BuildResult();

        var converter = new UserActionsConverter(_titlesCache, _componentsDescriptionsCache);

        // The list is sized for the case where every action converts.
        var converted = new List<UserAction>(l.Count);

        foreach (var userAction in l)
        {
            // A new reporter is made for each action and disposed at the end of that iteration.
            using var reporter = _reportersFactory.CreateServerPropertiesReaderReporter<VideoServerId>();

            var result = await converter.ConvertOrNull(userAction, reporter, HttpContext.RequestAborted);

            // A null conversion drops the action, so 10 stored actions can give fewer than 10
            // results.
            if (result != null)
                converted.Add(result);
        }

        return new ActionResult<IReadOnlyList<UserAction>>(converted);
    }
}
