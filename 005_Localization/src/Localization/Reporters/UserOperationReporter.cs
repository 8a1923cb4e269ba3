/*
 * Base reporter for single-user operations, built on GuardantDecodeErrorReporter. The
 * create-or-update and move-to-group reporters extend it.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

using System;

namespace TelreRex.Enterprise.Localization.Reporters;

internal class UserOperationReporter : GuardantDecodeErrorReporter, IUserOperationReporter
{
  public UserOperationReporter (
    ILogger logger,
    IErrorsCollector errors = null,
    LogLevel logLevel = LogLevel.Error,
    IDisposable logScope = null) : base (logger, errors, logLevel, logScope) { }

  /// <summary>
  /// No user is named here; UsersOperationReporter has overloads that include the name or id.
  /// </summary>
  public void UserNotFound () { this.AddError (Resource.UserNotFound, 404); }
}
