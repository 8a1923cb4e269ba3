/*
 * Adds the duplicate-name error to the user group reporting inherited from
 * UserGroupOperationReporter.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

using System;

namespace TelreRex.Enterprise.Localization.Reporters;

internal class CreateOrUpdateUserGroupReporter : UserGroupOperationReporter, ICreateOrUpdateUserGroupReporter
{
  public CreateOrUpdateUserGroupReporter (
    ILogger logger,
    IErrorsCollector errors = null,
    LogLevel logLevel = LogLevel.Error,
    IDisposable logScope = null) : base (logger, errors, logLevel, logScope) { }

  public void UserGroupWithTheSameNameAlreadyExist (string name)
  {
    // The group name fills the resource text's format placeholder, and the error is filed with
    // code 409, distinct from the inherited 404.
    this.AddError (string.Format (Resource.UserGroupAlreadyExist, name),
      409);
  }
}
