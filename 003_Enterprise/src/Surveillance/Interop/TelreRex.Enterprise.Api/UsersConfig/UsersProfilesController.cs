/*
 * Exposes user profiles over HTTP to callers who pass the admin policy, through Bearer or
 * Negotiate authentication. Each action lists profile names, fetches one profile's bytes, saves
 * one from base64 data or deletes one, and hands the work to the profiles repository. Every action
 * follows the same steps. It makes a fresh ErrorsList and a file-operation reporter that writes
 * into it, and disposes the reporter when the action ends. It then calls the repository with the
 * request's abort token. If anything was reported it returns the error result, otherwise a success
 * result.
 */
namespace TelreRex.Enterprise.Api.UsersConfig;

using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Domain.UsersConfig;
using Domain.Reporters;
using Infrastructure;
using SDK.API.UsersProfilesApi;

[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer,Negotiate", Policy = "AdminRoleRequirements")]
public sealed class UsersProfilesController : ControllerBase
{
    private readonly IUsersProfilesRepository _usersProfilesRepository;
    
    private readonly IWebApiReportersFactory _reportersFactory;

    public UsersProfilesController(
        IUsersProfilesRepository usersProfilesRepository,
        ITypedWebApiReportersFactory<UsersProfilesController> reportersFactory)
    {
        _usersProfilesRepository = usersProfilesRepository;
        _reportersFactory = reportersFactory;
    }

    [HttpGet]
    public async Task<ActionResult<System.Collections.Generic.IReadOnlyList<string>>> GetProfilesNames()
    {
        var errors = new ErrorsList(16);
        using var reporter = _reportersFactory.CreateFileOperationReporter(errors);
        var result = await _usersProfilesRepository.GetProfilesNames(reporter, HttpContext.RequestAborted);
        // Reported errors take precedence, so even a returned list is discarded once any error was
        // recorded.
        return errors.HasErrors ? errors.BuildResult() : Ok(result);
    }

    [HttpGet("{profileName}")]
    public async Task<ActionResult<byte[]>> GetProfile(string profileName)
    {
        var errors = new ErrorsList(16);
        using var reporter = _reportersFactory.CreateFileOperationReporter(errors);
        var result = await _usersProfilesRepository.TryGetAppProfileBytes(profileName, reporter, HttpContext.RequestAborted);
        // The response body is the raw byte array from the repository, and the error check runs
        // before it is returned.
        return errors.HasErrors ? errors.BuildResult() : Ok(result);
    }

    [HttpPut("{profile}")]
    public async Task<ActionResult<bool>> SaveProfile(
        [FromRoute] string profile,
        [FromBody, BindRequired] AddProfileRequest request)
    {
        var errors = new ErrorsList(16);
        using var reporter = _reportersFactory.CreateFileOperationReporter(errors);
        // Convert.FromBase64String throws on malformed or null data before the repository is
        // reached, so that failure is not collected in errors.
        await _usersProfilesRepository.SaveProfileAsync(profile, Convert.FromBase64String(request.Base64Data), reporter, HttpContext.RequestAborted);
        // Success returns 204 with no body, even though the declared result type is bool.
        return errors.HasErrors ? errors.BuildResult() : NoContent();
    }

    [HttpDelete("{profile}")]
    public async Task<ActionResult> DeleteProfile([FromRoute] string profile)
    {
        var errors = new ErrorsList(16);
        using var reporter = _reportersFactory.CreateFileOperationReporter(errors);
        await _usersProfilesRepository.RemoveProfileAsync(profile, reporter, HttpContext.RequestAborted);
        // The reporter is disposed only after this line, once the response has been chosen.
        return errors.HasErrors ? errors.BuildResult() : NoContent();
    }
}
