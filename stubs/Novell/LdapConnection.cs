// Stand-in for Novell.Directory.Ldap's LdapConnection (the Novell LDAP client library is not served here).
// Written from its callers (001 UserPermissionsReaderWriter.cs): only the members they call.
// The work is handed on to System.DirectoryServices.Protocols: LDAP on host:port, StartTLS, simple bind.
using System.Net;
using Sds = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap;

/// <summary>
/// A connection to an LDAP server: <see cref="Connect"/>, <see cref="Bind"/>, then searches, reads and
/// modifications. Operations on one connection are serialised. A lost server (LDAP result 81/91, or a timeout)
/// marks the connection as not <see cref="Connected"/>, so that its owner can make a new one.
/// </summary>
public class LdapConnection : IDisposable
{
    /// <summary>Search only the immediate children of the base object.</summary>
    public const int ScopeOne = 1;

    /// <summary>Search the base object and its whole subtree.</summary>
    public const int ScopeSub = 2;

    private readonly object _syncRoot = new();
    private Sds.LdapConnection? _connection;
    private volatile bool _connected;

    /// <summary>True from a successful <see cref="Connect"/> until <see cref="Disconnect"/> or a lost server.</summary>
    public bool Connected => _connected;

    /// <summary>Opens a plain LDAP (v3) connection to <paramref name="host"/>:<paramref name="port"/>.</summary>
    public void Connect(string host, int port)
    {
        lock (_syncRoot)
        {
            CloseConnection();

            var connection = new Sds.LdapConnection(new Sds.LdapDirectoryIdentifier(host, port))
            {
                AuthType = Sds.AuthType.Anonymous
            };
            try
            {
                connection.SessionOptions.ProtocolVersion = 3;
                // Referrals are not chased: they come back to the caller as LdapReferralException from Next().
                connection.SessionOptions.ReferralChasing = Sds.ReferralChasingOptions.None;
                // An anonymous bind opens the connection now, as a connect does.
                connection.Bind();
            }
            catch (Exception e)
            {
                connection.Dispose();
                if (LdapErrors.TryTranslate(e, out var error))
                    throw error;
                throw;
            }

            _connection = connection;
            _connected = true;
        }
    }

    /// <summary>
    /// Starts TLS on the connection (StartTLS); the server's certificate and name are checked as libldap's settings say
    /// (ldap.conf, LDAPTLS_CACERT).
    /// </summary>
    public void StartTls()
    {
        Execute(connection =>
        {
            connection.SessionOptions.StartTransportLayerSecurity(null);
            return 0;
        });
    }

    /// <summary>Simple bind with <paramref name="dn"/> (a DN, or DOMAIN\name for AD) and password.</summary>
    public void Bind(string dn, string passwd)
    {
        Execute(connection =>
        {
            var credential = new NetworkCredential(dn, passwd);
            connection.AuthType = Sds.AuthType.Basic;
            connection.Credential = credential;
            connection.Bind(credential);
            return 0;
        });
    }

    /// <summary>
    /// Searches from <paramref name="base"/> with <paramref name="scope"/> (<see cref="ScopeOne"/>,
    /// <see cref="ScopeSub"/>), a string filter and the attributes to return.
    /// </summary>
    public ILdapSearchResults Search(string @base, int scope, string filter, string[] attrs, bool typesOnly)
    {
        var request = new Sds.SearchRequest(@base, filter, ToSearchScope(scope), attrs)
        {
            TypesOnly = typesOnly
        };

        return Execute(connection =>
        {
            Sds.SearchResponse response;
            LdapException? trailingError = null;
            try
            {
                response = (Sds.SearchResponse)connection.SendRequest(request);
            }
            catch (Sds.DirectoryOperationException e) when (e.Response is Sds.SearchResponse partial
                                                            && IsPartialResult(partial.ResultCode))
            {
                // A size or time limit: the entries received come first, then the error, as a stream would give them.
                response = partial;
                LdapErrors.TryTranslate(e, out trailingError);
            }

            return (ILdapSearchResults)new LdapSearchResults(response, trailingError);
        });
    }

    /// <summary>Reads the entry <paramref name="dn"/> with the attributes <paramref name="attrs"/>.</summary>
    public LdapEntry Read(string dn, string[] attrs)
    {
        var request = new Sds.SearchRequest(dn, "(objectClass=*)", Sds.SearchScope.Base, attrs);

        return Execute(connection =>
        {
            var response = (Sds.SearchResponse)connection.SendRequest(request);
            if (response.Entries.Count == 0)
                throw new LdapException(LdapErrors.Describe(LdapErrors.NoSuchObject, dn), LdapErrors.NoSuchObject);

            return LdapSearchResults.ToEntry(response.Entries[0]);
        });
    }

    /// <summary>Applies one modification (replace or delete of an attribute) to the entry <paramref name="dn"/>.</summary>
    public void Modify(string dn, LdapModification mod)
    {
        var operation = mod.Op switch
        {
            LdapModification.Delete => Sds.DirectoryAttributeOperation.Delete,
            LdapModification.Replace => Sds.DirectoryAttributeOperation.Replace,
            _ => throw new ArgumentOutOfRangeException(nameof(mod), mod.Op, "Unknown modification operation.")
        };
        // No values with Delete removes the whole attribute.
        var values = mod.Attribute.Values.Cast<object>().ToArray();
        var request = new Sds.ModifyRequest(dn, operation, mod.Attribute.Name, values);

        Execute(connection => connection.SendRequest(request));
    }

    /// <summary>Closes the connection; it may be connected again.</summary>
    public void Disconnect()
    {
        lock (_syncRoot)
        {
            CloseConnection();
        }
    }

    public void Dispose()
    {
        Disconnect();
        GC.SuppressFinalize(this);
    }

    private T Execute<T>(Func<Sds.LdapConnection, T> operation)
    {
        lock (_syncRoot)
        {
            if (!_connected || _connection == null)
                throw new LdapException(LdapErrors.Describe(LdapErrors.ConnectError, "not connected"),
                    LdapErrors.ConnectError);

            try
            {
                return operation(_connection);
            }
            catch (Exception e) when (LdapErrors.TryTranslate(e, out var error))
            {
                if (LdapErrors.MeansConnectionLost(error.ResultCode))
                    _connected = false;
                if (ReferenceEquals(error, e))
                    throw;
                throw error;
            }
        }
    }

    private void CloseConnection()
    {
        _connected = false;
        var connection = _connection;
        _connection = null;
        connection?.Dispose();
    }

    private static bool IsPartialResult(Sds.ResultCode code) =>
        code is Sds.ResultCode.SizeLimitExceeded or Sds.ResultCode.TimeLimitExceeded
            or Sds.ResultCode.AdminLimitExceeded;

    private static Sds.SearchScope ToSearchScope(int scope) => scope switch
    {
        ScopeOne => Sds.SearchScope.OneLevel,
        ScopeSub => Sds.SearchScope.Subtree,
        0 => Sds.SearchScope.Base,
        _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, "Unknown search scope.")
    };
}
