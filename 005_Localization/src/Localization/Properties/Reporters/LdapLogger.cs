/*
 * Logs a failed LDAP connection at Error, with the exception attached and the localized resource
 * text as the message. It holds no log scope and has no Dispose.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  public class LdapLogger: ILdapLogger
  {
    private readonly ILogger _logger;

    public LdapLogger(ILogger logger)
    {
      _logger = logger;
    }

    public void LdapConnectionFailed(Exception exception)
    {
      _logger
        .LogError(exception, Resource.CreateLdapConnectionFailed);
    }
  }
}
