// Stand-in for Novell.Directory.Ldap's LdapAttribute (the Novell LDAP client library is not served here).
// Written from its callers (001 UserPermissionsReaderWriter.cs): only the members they call.
using System.Text;

namespace Novell.Directory.Ldap;

/// <summary>A named attribute with its values, kept as bytes; string values are UTF-8, as LDAP strings are.</summary>
public class LdapAttribute
{
    private readonly byte[][] _values;

    /// <summary>An attribute with no value (a Delete modification removes the whole attribute).</summary>
    public LdapAttribute(string attrName)
        : this(attrName, Array.Empty<byte[]>())
    {
    }

    public LdapAttribute(string attrName, string attrString)
        : this(attrName, new[] { Encoding.UTF8.GetBytes(attrString) })
    {
    }

    public LdapAttribute(string attrName, string[] attrStrings)
        : this(attrName, attrStrings.Select(value => Encoding.UTF8.GetBytes(value)).ToArray())
    {
    }

    internal LdapAttribute(string attrName, byte[][] values)
    {
        ArgumentException.ThrowIfNullOrEmpty(attrName);
        Name = attrName;
        _values = values;
    }

    internal string Name { get; }

    internal IReadOnlyList<byte[]> Values => _values;

    /// <summary>The first value as a string; null when the attribute has no value.</summary>
    public string? StringValue => _values.Length == 0 ? null : Encoding.UTF8.GetString(_values[0]);

    /// <summary>All values as strings.</summary>
    public string[] StringValueArray => _values.Select(value => Encoding.UTF8.GetString(value)).ToArray();

    /// <summary>The first value as bytes (e.g. objectGUID); null when the attribute has no value.</summary>
    public byte[]? ByteValue => _values.Length == 0 ? null : (byte[])_values[0].Clone();
}
