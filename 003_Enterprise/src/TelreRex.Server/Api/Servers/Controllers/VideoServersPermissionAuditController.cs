/*
 * Serves an admin-only audit query that lists, for each role, the permissions a user has on one
 * video server for a chosen object: the server itself, its log or a single channel. The
 * permissions service records problems in a shared ErrorsList through an operation reporter. Any
 * recorded error ends the request with that error result before the per-role entries are converted
 * by the converter extensions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Api.Servers.Converters;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.Api.Servers;

[ApiController]
[Route("api/[controller]"), Authorize(AuthenticationSchemes = "Bearer,Negotiate", Policy = "AdminRoleRequirements")]
public sealed class VideoServersPermissionAuditController : ControllerBase
{
    private readonly IVideoServersPermissionsService _permissionsRepository;
    private readonly IWebApiReportersFactory _reportersFactory;

    public VideoServersPermissionAuditController(IVideoServersPermissionsService permissionsRepository,
        ITypedWebApiReportersFactory<VideoServersPermissionAuditController> reportersFactory)
    {
        _permissionsRepository = permissionsRepository;
        _reportersFactory = reportersFactory;
    }

    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<PermissionAuditItem<IPermissions>>>> GetPermissionsAsync(
        [FromQuery, BindRequired] UserId userId,
        [FromQuery, BindRequired] VideoServerId serverId,
        [FromQuery, BindRequired] PermissionObjectType permissionObjectType,
        [FromQuery] int? channelIndex)
    {
        // A channel audit needs an index to select the channel; the other object types ignore
        // channelIndex.
        if (permissionObjectType == PermissionObjectType.Channel && channelIndex == null)
            return ErrorsFactory.BadRequestResult(_reportersFactory.Localization.EmptyObjectId);

        ErrorsList errors = new();
        // The reporter writes into errors, so errors has to be checked after the service call
        // before the result is used.
        using var reporter = _reportersFactory.CreateServerPermissionsOperationReporter(userId, serverId, errors);
        var queryResult = await _permissionsRepository.TryGetServerPermissionsListAsync(userId, serverId, reporter, HttpContext.RequestAborted);
        
        if (errors.HasErrors)
            return errors.BuildResult();

        switch (permissionObjectType)
        {
            case PermissionObjectType.Server:
                return Ok(queryResult
                    .Select(r => r.ConvertServerPermissions()));
            case PermissionObjectType.Log:
                return Ok(queryResult
                    .Select(r => r.ConvertServersLogPermissions()));
            case PermissionObjectType.Channel:
                return Ok(queryResult
                    .Select(p => p.ConvertChannelsPermissions(channelIndex!.Value)));
            default:
                // Enum values outside the three handled cases are reported into errors, which then
                // builds the response.
                reporter.UnsupportedEnumValue(permissionObjectType);
                return errors.BuildResult();
        }
    }
}
