using System.DirectoryServices.Protocols;
using System.Net;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Localization.Reporters;

namespace AdStorage;

/// <summary>
/// Подключения LDAP к домену из конфигурации (для ролей Negotiate на Linux)
/// </summary>
public class LdapConnectionsFactory
{
    private readonly Lazy<DomainConfiguration> _configuration;
    private readonly ILogger _logger;

    public LdapConnectionsFactory(Lazy<DomainConfiguration> configuration, ILogger logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Подключение, привязанное учетной записью из конфигурации; false, если домен не задан или подключиться не удалось
    /// </summary>
    public bool TryCreate(out LdapConnection? connection)
    {
        connection = null;
        try
        {
            var configuration = _configuration.Value;
            if (string.IsNullOrEmpty(configuration.Domain))
                return false;

            var credential = new NetworkCredential(configuration.Domain + "\\" + configuration.Name, configuration.Password);
            connection = new LdapConnection(new LdapDirectoryIdentifier(configuration.Address, configuration.Port), credential, AuthType.Basic);
            connection.SessionOptions.ProtocolVersion = 3;
            connection.Bind(new NetworkCredential()); // anonymous: StartTLS goes to the server only once it is connected
            connection.SessionOptions.StartTransportLayerSecurity(null);
            connection.Bind(credential);
            return true;
        }
        catch (Exception e)
        {
            connection?.Dispose();
            connection = null;
            _logger.LogError(e, ErrorsMessages.LdapConnection_creating_failed);
            return false;
        }
    }
}
