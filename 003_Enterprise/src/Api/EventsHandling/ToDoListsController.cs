using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using TelreRex.Enterprise.Api.Infrastructure;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.FeatureManagement.Mvc;
using ToDoList = TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi.ToDoList;

namespace TelreRex.Enterprise.Api.EventsHandling;

/// <summary>
/// The whole controller is reachable only while the EventsHandling feature flag is enabled, and
/// callers may authenticate with either Bearer or Negotiate.
/// </summary>
[FeatureGate("EventsHandling")]
[Authorize(AuthenticationSchemes = "Bearer,Negotiate")]
[ApiController]
[Route("api/eventsHandling/config/[controller]")]
[SwaggerTag("EventsHandlingConfig")]
public sealed class ToDoListsController : ControllerBase
{
    private readonly IEventsHandlingConfigStorage _configStorage;
    /// <summary>
    /// Holds the typed factory from the constructor; each action asks it for a reporter bound to
    /// that action's own errors list.
    /// </summary>
    private readonly IWebApiReportersFactory _reportersFactory;

    public ToDoListsController(IEventsHandlingConfigStorage configStorage, ITypedWebApiReportersFactory<ToDoListsController> reportersFactory)
    {
        _configStorage = configStorage;
        _reportersFactory = reportersFactory;
    }

    [HttpGet]
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    public async Task<ActionResult<IReadOnlyList<ToDoListIdentity>>> GetToDoListsAsync(CancellationToken cancellationToken)
    {
        ErrorsList errors = new ErrorsList();
        using IRepositoryReporter reporter = _reportersFactory.CreateRepositoryReporter(errors);

        var result = await _configStorage.TryGetToDoListsNamesAsync(reporter, cancellationToken);
        // Only null counts as failure, so an empty list of names still answers 200 with an empty
        // array.
        return result == null ? errors.BuildResult() : Ok(result);
    }

    [HttpGet("{toDoListId}")]
    [Authorize(Policy = "DenyAnonymousAuthorizationRequirement")]
    public async Task<ActionResult<ToDoList>> GetToDoListAsync([FromRoute]ToDoListId toDoListId, CancellationToken cancellationToken)
    {
        ErrorsList errors = new();
        using var reporter = _reportersFactory.CreateToDoListReadOperationReporter(toDoListId, errors);

        var todoList = await _configStorage.TryGetToDoListAsync(toDoListId, reporter, cancellationToken);
        return todoList == null ? errors.BuildResult() : Ok(Convert(todoList));
    }

    [HttpPost]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<ToDoList>> AddToDoListAsync([FromBody, BindRequired] AddToDoListRequest request, CancellationToken cancellationToken)
    {
        ErrorsList errors = new();
        // A new list has no id yet, so the write reporter gets null in place of one.
        using var reporter = _reportersFactory.CreateToDoListWriteOperationReporter(null, errors);

        // Missing Actions become an empty array, so storage never receives null for actions, while
        // Name is passed on exactly as sent.
        var todoList = await _configStorage.TryAddToDoListAsync(request.Name, request.Actions ?? Array.Empty<string>(), reporter, cancellationToken);
        return todoList == null ? errors.BuildResult() : Ok(Convert(todoList));
    }

    [HttpPatch("{toDoListId}")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult<ToDoList>> UpdateToDoListAsync([FromRoute] ToDoListId toDoListId, [FromBody, BindRequired] UpdateToDoListRequest request, CancellationToken cancellationToken)
    {
        // With both fields null there is nothing to patch, so the action answers not modified
        // before any reporter or storage call; if only one is null, it is passed on as null.
        if(request.Name == null && request.Actions == null)
            return ErrorsFactory.NotModified(_reportersFactory.Localization);

        ErrorsList errors = new();
        using var reporter = _reportersFactory.CreateToDoListWriteOperationReporter(toDoListId, errors);

        var todoList = await _configStorage.TryUpdateToDoListAsync(toDoListId, request.Name, request.Actions, reporter, cancellationToken);
        return todoList == null ? errors.BuildResult() : Ok(Convert(todoList));
    }

    [HttpDelete("{toDoListId}")]
    [Authorize(Policy = "AdminRoleRequirements")]
    public async Task<ActionResult> RemoveToDoListAsync([FromRoute]ToDoListId toDoListId, CancellationToken cancellationToken)
    {
        ErrorsList errors = new();
        using var reporter = _reportersFactory.CreateRemoveToDoListReporter(toDoListId, errors);

        // True answers 204 No Content with no body, and false returns the errors the reporter
        // collected.
        return await _configStorage.TryRemoveToDoListAsync(toDoListId, reporter, cancellationToken) ? NoContent() : errors.BuildResult();
    }

    /// <summary>
    /// Copies Id, Name and Actions into the SDK shape that clients receive.
    /// </summary>
    private static ToDoList Convert(Domain.EventsHandling.ToDoList toDoList)
        => new(toDoList.Id, toDoList.Name, toDoList.Actions);
}
