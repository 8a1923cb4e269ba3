// Stand-in for Novell.Directory.Ldap's LdapEntry (the Novell LDAP client library is not served here).
// Written from its callers (001 UserPermissionsReaderWriter.cs): only the members they call.
namespace Novell.Directory.Ldap;

/// <summary>One directory entry returned by a search or read: its DN and the attributes returned.</summary>
public class LdapEntry
{
    private readonly IReadOnlyDictionary<string, LdapAttribute> _attributes;

    internal LdapEntry(string dn, IReadOnlyDictionary<string, LdapAttribute> attributes)
    {
        Dn = dn;
        _attributes = attributes;
    }

    /// <summary>The distinguished name of the entry.</summary>
    public string Dn { get; }

    /// <summary>
    /// The attribute named <paramref name="attrName"/> (case-insensitive).
    /// Throws <see cref="KeyNotFoundException"/> when the entry does not carry it, as the callers expect.
    /// </summary>
    public LdapAttribute GetAttribute(string attrName)
    {
        if (_attributes.TryGetValue(attrName, out var attribute))
            return attribute;

        throw new KeyNotFoundException($"The entry '{Dn}' has no attribute '{attrName}'.");
    }
}
