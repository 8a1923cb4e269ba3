// Stand-in for Novell.Directory.Ldap's LdapControl (the Novell LDAP client library is not served here).
// Written from its callers (001 UserPermissionsReaderWriter.cs), which use it only as the element type of
// ILdapSearchResults.ResponseControls; it carries the controls of a System.DirectoryServices.Protocols response.
namespace Novell.Directory.Ldap;

/// <summary>An LDAP control returned by the server.</summary>
public class LdapControl
{
    private readonly byte[]? _value;

    internal LdapControl(string id, bool critical, byte[]? value)
    {
        Id = id;
        Critical = critical;
        _value = value;
    }

    /// <summary>The control's OID.</summary>
    public string Id { get; }

    public bool Critical { get; }

    /// <summary>The control's BER-encoded value, if any.</summary>
    public byte[]? GetValue() => (byte[]?)_value?.Clone();
}
