using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class ToDoListReadOperationReporter: RepositoryReporter,
    IToDoListReadOperationReporter
  {
    public ToDoListReadOperationReporter(
      ILogger logger, 
      IErrorsCollector errors = default!, 
      LogLevel logLevel = LogLevel.Error,
      IDisposable logScope = default) : base(logger, errors, logLevel, logScope)
    {
    }

    public void ToDoListNotFound(ToDoListId toDoListId)
    {
      // The id fills format argument 0 through its string conversion. AddTriggerReporter and
      // TriggerOperationReporter repeat this same template and code.
      AddError(
        string.Format(
          Resource.EventsHandling_ToDoListNotFound_Template, 
          toDoListId), 
        404);
    }
  }
}
