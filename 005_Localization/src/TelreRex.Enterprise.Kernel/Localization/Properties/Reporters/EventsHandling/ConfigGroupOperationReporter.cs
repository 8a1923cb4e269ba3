/*
 * Base for the configuration-group reporters. It extends RepositoryReporter with a group-not-found
 * error, which AddRoleEntryReporter, AddTriggerReporter, RoleEntryOperationReporter and
 * TriggerOperationReporter inherit.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class ConfigGroupOperationReporter: RepositoryReporter,
    IConfigGroupOperationReporter
  {
    public ConfigGroupOperationReporter(
      ILogger logger, 
      IErrorsCollector errors = default!, 
      LogLevel logLevel = LogLevel.Error, 
      IDisposable logScope = default!) 
      : base(logger, errors, logLevel, logScope)
    {
    }

    public void GroupNotFound(ConfigGroupId groupId)
    {
      // Fixed resource text with code 404; the group id is not put into the message.
      AddError(Resource.EventsHandling_ConfigGroupNotFound,404);
    }
  }
}
