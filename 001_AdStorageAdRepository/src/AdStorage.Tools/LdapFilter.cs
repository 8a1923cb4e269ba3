/*
 * Builds LDAP filter strings. A filter holds conditions, which are formatted strings or nested
 * filters, and ToString wraps them in parentheses after & or |. And and Or return the same
 * instance, so calls chain. Nested filters are rendered only when the outer ToString runs, so
 * conditions added to them later still appear.
 */
namespace AdStorage.Tools;

public enum OperatorLdap
{
    Equal,
    NonEqual,
    ContainsSubstring
}

/// <summary>
/// Фильтр LDAP (RFC 4515): условия, собранные через оператор &amp; или |. Значения подставляются как есть (экранирует вызывающий).
/// Условия добавляются в сам фильтр, он же и возвращается.
/// </summary>
public abstract class LdapFilter
{
    private readonly char _operator;
    private readonly List<object> _conditions = new();

    protected LdapFilter(char @operator)
    {
        _operator = @operator;
    }

    protected void Add(string attribute, OperatorLdap @operator, string value)
    {
        // For attribute cn and value x, Equal gives (cn=x), NonEqual gives (!(cn=x)) and
        // ContainsSubstring gives (cn=*x*). The default branch also catches any other enum value.
        _conditions.Add(@operator switch
        {
            OperatorLdap.Equal => $"({attribute}={value})",
            OperatorLdap.NonEqual => $"(!({attribute}={value}))",
            _ => $"({attribute}=*{value}*)"
        });
    }

    protected void Add(LdapFilter filter)
    {
        _conditions.Add(filter);
    }

    /// <summary>
    /// string.Concat calls ToString on each condition, which recurses into nested filters. For
    /// example, a=1 and-ed with an or-filter holding b=2 renders as (&amp;(a=1)(|(b=2))). An empty
    /// filter renders as (&amp;).
    /// </summary>
    public override string ToString() => $"({_operator}{string.Concat(_conditions)})";
}

public sealed class LdapAndFilter : LdapFilter
{
    public LdapAndFilter() : base('&')
    {
    }

    public LdapAndFilter And(string attribute, OperatorLdap @operator, string value)
    {
        Add(attribute, @operator, value);
        return this;
    }

    public LdapAndFilter And(LdapFilter filter)
    {
        Add(filter);
        return this;
    }
}

public sealed class LdapOrFilter : LdapFilter
{
    public LdapOrFilter() : base('|')
    {
    }

    public LdapOrFilter Or(string attribute, OperatorLdap @operator, string value)
    {
        Add(attribute, @operator, value);
        return this;
    }

    public LdapOrFilter Or(LdapFilter filter)
    {
        Add(filter);
        return this;
    }
}
