/*
 * Reports invalid input when a configuration group is added, building on the repository reporter's
 * AddError. Both cases pass code 400.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class AddConfigGroupOperationReporter: RepositoryReporter,
    IAddConfigGroupReporter
  {
    public AddConfigGroupOperationReporter(
      ILogger logger,
      IErrorsCollector errors = default!,
      LogLevel logLevel = LogLevel.Error, 
      IDisposable logScope = default!) : base(logger, errors, logLevel, logScope)
    {
    }

    public void InvalidName(string requestName)
    {
      AddError(Resource.EventsHandling_InvalidConfigGroupName, 400);
    }

    public void TheSameNameAlreadyExist(string name)
    {
      // The requested name is supplied as format argument 0 of the template.
      AddError(
        string.Format(Resource.EventsHandling_TheSameNameAlreadyExistTemplate, name),
        400);
    }
  }
}
