using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class RemoveToDoListReporter: ToDoListReadOperationReporter,
    IRemoveToDoListReporter
  {
    public RemoveToDoListReporter(
      ILogger logger, 
      IErrorsCollector errors = default!, 
      LogLevel logLevel = LogLevel.Error,
      IDisposable logScope = default) 
      : base(logger, errors, logLevel, logScope)
    {
    }

    public void SomeTriggersHaveReferencesToThisTodoList(ToDoListId toDoListId)
    {
      // The list id is the only format argument. Code 400 sets this case apart from the inherited
      // not-found report, which uses 404.
      AddError(
        string.Format(
          Resource.EventsHandling_SomeTriggersHaveReferencesToThisTodoList_Template, 
          toDoListId), 
        400);
    }
  }
}
