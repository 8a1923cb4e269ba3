/*
 * Serves HTTP endpoints that create, rename and delete user groups, requiring Bearer or Negotiate
 * authentication plus the named admin policy. Each action makes a fresh error list and wraps it in
 * a reporter from the factory. It then calls the users repository with that reporter and the
 * request-abort token. On failure it turns the collected errors into the response.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.SDK.API.UserGroupsApi;

namespace TelreRex.Enterprise.Api.UsersConfig;

[ApiController]
[Authorize(AuthenticationSchemes = "Bearer,Negotiate", Policy = "AdminRoleRequirements")]
[Route("api/[controller]")]
public sealed class UserGroupsController : ControllerBase
{
    private readonly IUsersRepository _usersRepository;
    /// <summary>
    /// Stored through the base interface, though the constructor asks for the controller-specific
    /// typed factory.
    /// </summary>
    private readonly IWebApiReportersFactory _reportersFactory;
    
    public UserGroupsController(
        IUsersRepository usersRepository,
        ITypedWebApiReportersFactory<UserGroupsController> reportersFactory)
    {
        _usersRepository = usersRepository;
        _reportersFactory = reportersFactory;
    }
    
    [HttpPost]
    public async Task<ActionResult<UsersGroup>> AddUserGroupAsync(
        [FromBody, BindRequired] AddUserGroupRequest userGroup)
    {
        var errors = new ErrorsList();
        // Null group id because the group does not exist yet; the reporter is disposed when the
        // method returns.
        using var reporter = _reportersFactory.CreateCreateOrUpdateUserGroupReporter(null, errors);

        var description = await _usersRepository.TryAddUserGroupAsync(
            userGroup.GroupName, userGroup.ParentGroupId, reporter, HttpContext.RequestAborted);

        // A null description signals failure, and the result is built from whatever the reporter
        // added to errors.
        if (description == null)
        {
            return errors.BuildResult();
        }

        // The response carries the internal id of the new group and its stored name.
        return Ok(new UsersGroup(description.Id.InternalId, description.Name));
    }

    [HttpPatch("{groupId}")]
    public async Task<IActionResult> UpdateUserGroupAsync(
        UserGroupId groupId,
        [FromBody, BindRequired] UpdateUserGroupRequest userGroup)
    {
        // Only the group name is taken from the request body.
        var properties = new UserGroupProperties(userGroup.GroupName);
        var errors = new ErrorsList();
        using var reporter = _reportersFactory.CreateCreateOrUpdateUserGroupReporter(groupId, errors);

        var result =
            await _usersRepository.TryUpdateUserGroupAsync(groupId, properties, reporter, HttpContext.RequestAborted);

        // False signals failure.
        if (result == false)
        {
            return errors.BuildResult();
        }
            
        return NoContent();
    }
        
    [HttpDelete("{groupId}")]
    public async Task<IActionResult> DeleteUserGroupAsync(UserGroupId groupId)
    {
        var errors = new ErrorsList();
        using var reporter = _reportersFactory.CreateDeleteUserGroupReporter(groupId, errors);

        var result = await _usersRepository.TryDeleteUserGroupAsync(groupId, reporter, HttpContext.RequestAborted);

        if (result == false)
        {
            // Deletion failures are reported through the delete-specific reporter's entries in
            // errors.
            return errors.BuildResult();
        }
            
        return NoContent();
    }
}
