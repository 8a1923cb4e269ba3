/*
 * Reports a role missing from a configuration group, with code 404, and inherits GroupNotFound
 * from ConfigGroupOperationReporter.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class RoleEntryOperationReporter: ConfigGroupOperationReporter,
    IRoleEntryOperationReporter
  {
    public RoleEntryOperationReporter(
      ILogger logger, 
      IErrorsCollector errors = default!, 
      LogLevel logLevel = LogLevel.Error, 
      IDisposable logScope = default) : base(logger, errors, logLevel, logScope)
    {
    }

    public void RoleNotFoundInGroup(
      ConfigGroupId groupId, 
      RoleId roleId)
    {
      // Argument order matters: roleId is format argument 0 and groupId is argument 1, the reverse
      // of the method's parameter order.
      AddError(
        string.Format(
          Resource.EventsHandling_RoleNotFoundInGroup_Template,
          roleId, groupId),
        404);
    }
  }
}
