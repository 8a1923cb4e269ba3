// Stand-in for Novell.Directory.Ldap's LdapModification (the Novell LDAP client library is not served here).
// Written from its callers (001 UserPermissionsReaderWriter.cs): only the members they call.
namespace Novell.Directory.Ldap;

/// <summary>One change to an entry, for <see cref="LdapConnection.Modify"/>.</summary>
public class LdapModification
{
    /// <summary>Remove the given values, or the whole attribute when it has none (LDAP operation 1).</summary>
    public const int Delete = 1;

    /// <summary>Replace all values of the attribute with the given ones (LDAP operation 2).</summary>
    public const int Replace = 2;

    public LdapModification(int op, LdapAttribute attr)
    {
        if (op is not (Delete or Replace))
            throw new ArgumentOutOfRangeException(nameof(op), op, "Unknown modification operation.");
        ArgumentNullException.ThrowIfNull(attr);
        Op = op;
        Attribute = attr;
    }

    internal int Op { get; }

    internal LdapAttribute Attribute { get; }
}
