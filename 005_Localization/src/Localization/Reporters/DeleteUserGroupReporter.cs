/*
 * Reports the errors of deleting a user group on top of the UserGroupOperationReporter cases.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

internal class DeleteUserGroupReporter : UserGroupOperationReporter, IDeleteUserGroupReporter
{
  public DeleteUserGroupReporter (
    ILogger logger,
    IErrorsCollector errors = null,
    LogLevel logLevel = LogLevel.Error,
    IDisposable logScope = null) : base (logger, errors, logLevel, logScope) { }

  public void UserGroupContainsChildren ()
  {
    // A group that still has children is refused with code 400, while a missing group keeps the
    // inherited 404.
    this.AddError (string.Format (Resource.UserGroupContainsChilds),
      400);
  }
}
