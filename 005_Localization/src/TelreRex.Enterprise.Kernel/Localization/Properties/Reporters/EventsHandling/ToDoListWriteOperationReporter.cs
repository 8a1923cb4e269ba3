using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class ToDoListWriteOperationReporter: ToDoListReadOperationReporter,
    IToDoListWriteOperationReporter
  {
    public ToDoListWriteOperationReporter(
      ILogger logger, 
      IErrorsCollector errors = default!, 
      LogLevel logLevel = LogLevel.Error, 
      IDisposable logScope = default) 
      : base(logger, errors, logLevel, logScope)
    {
    }

    public void InvalidToDoListName(string name)
    {
      // The message is the fixed resource text; the rejected name is not inserted.
      AddError(Resource.EventsHandling_InvalidToDoListName, 400);
    }
  }
}
