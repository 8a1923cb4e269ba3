/*
 * Reports lookups that fail for one specific user, built on GuardantDecodeErrorReporter, with an
 * optional collector and Error as the default log level.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;
using TelreRex.Enterprise.Domain.Shared;
using System;

namespace TelreRex.Enterprise.Localization.Reporters;

internal class UsersOperationReporter : GuardantDecodeErrorReporter, IUsersOperationReporter
{
  public UsersOperationReporter (
    ILogger logger,
    IErrorsCollector errors = null,
    LogLevel logLevel = LogLevel.Error,
    IDisposable logScope = null) : base (logger, errors, logLevel, logScope) { }

  public void UserNotFound (UserName userName)
  {
    // The UserName value fills the resource text's placeholder, and the error is filed with code
    // 404.
    AddError (
      string.Format (
        Resource.ParticularUserNotFound,
        userName),
      404);
  }

  /// <summary>
  /// Same resource and code as the UserName overload; only the value formatted into the text
  /// differs.
  /// </summary>
  public void UserNotFound (UserId userId)
  {
    AddError (
      string.Format (
        Resource.ParticularUserNotFound,
        userId),
      404);
  }
}
