/*
 * Reports errors of creating or updating a user, adding two cases to those inherited from
 * UserOperationReporter.
 */
using Microsoft.Extensions.Logging;

using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

using System;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Localization.Reporters;

internal class CreateOrUpdateUserReporter : UserOperationReporter, ICreateOrUpdateUserReporter
{

  public CreateOrUpdateUserReporter (ILogger logger, IErrorsCollector errors = null, LogLevel logLevel = LogLevel.Error, IDisposable logScope = null) : base (logger, errors, logLevel, logScope) { }
  public void UserWithTheSameNameAlreadyExist (UserName name)
  {
    // The UserName value is formatted into the resource text, and the clash is filed with code
    // 409.
    AddError (string.Format (
      Resource.UserAlreadyExist,
      name),
      409);
  }

  /// <summary>
  /// Declared here because this class derives from UserOperationReporter, not
  /// UserGroupOperationReporter; it uses the same resource and code 404.
  /// </summary>
  public void UserGroupNotFound() {
    this.AddError (Resource.UserGroupNotFound,
      404);
  }
}
