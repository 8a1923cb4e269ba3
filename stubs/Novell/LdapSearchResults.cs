// Stand-in for Novell.Directory.Ldap's ILdapSearchResults and the search results behind it (the Novell LDAP
// client library is not served here). Written from its callers (001 UserPermissionsReaderWriter.cs, whose
// EmptySearchResult implements the interface, so the interface has exactly the members it implements).
using System.Collections;
using Sds = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap;

/// <summary>The results of <see cref="LdapConnection.Search"/>, read with <see cref="HasMore"/> / <see cref="Next"/>.</summary>
public interface ILdapSearchResults : IEnumerable<LdapEntry>
{
    /// <summary>The number of results (entries and referrals) not yet read with <see cref="Next"/>.</summary>
    int Count { get; }

    /// <summary>The controls the server sent with the search result.</summary>
    LdapControl[] ResponseControls { get; }

    /// <summary>True while a result (entry, referral or error) is left to read.</summary>
    bool HasMore();

    /// <summary>
    /// The next entry. A search continuation reference (referral) throws <see cref="LdapReferralException"/>,
    /// an error after the entries (e.g. a size limit) throws <see cref="LdapException"/>; either way the
    /// result is consumed and reading can go on.
    /// </summary>
    LdapEntry Next();
}

internal sealed class LdapSearchResults : ILdapSearchResults
{
    private readonly Queue<object> _results = new(); // LdapEntry or LdapException

    public LdapSearchResults(Sds.SearchResponse response, LdapException? trailingError)
    {
        foreach (Sds.SearchResultEntry entry in response.Entries)
            _results.Enqueue(ToEntry(entry));

        foreach (Sds.SearchResultReference reference in response.References)
            _results.Enqueue(ReferralFor(reference.Reference.Select(uri => uri.ToString())));

        if (response.ResultCode == Sds.ResultCode.Referral)
            _results.Enqueue(ReferralFor(response.Referral.Select(uri => uri.ToString())));

        if (trailingError != null)
            _results.Enqueue(trailingError);

        ResponseControls = response.Controls
            .Select(control => new LdapControl(control.Type, control.IsCritical, control.GetValue()))
            .ToArray();
    }

    public int Count => _results.Count;

    public LdapControl[] ResponseControls { get; }

    public bool HasMore() => _results.Count > 0;

    public LdapEntry Next()
    {
        if (!_results.TryDequeue(out var result))
            throw new InvalidOperationException("No more search results.");

        return result switch
        {
            LdapEntry entry => entry,
            LdapException exception => throw exception,
            _ => throw new InvalidOperationException("Unexpected search result.")
        };
    }

    public IEnumerator<LdapEntry> GetEnumerator()
    {
        while (HasMore())
            yield return Next();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal static LdapEntry ToEntry(Sds.SearchResultEntry entry)
    {
        var attributes = new Dictionary<string, LdapAttribute>(StringComparer.OrdinalIgnoreCase);
        foreach (Sds.DirectoryAttribute attribute in entry.Attributes.Values)
        {
            var values = (byte[][])attribute.GetValues(typeof(byte[]));
            attributes[attribute.Name] = new LdapAttribute(attribute.Name, values);
        }

        return new LdapEntry(entry.DistinguishedName, attributes);
    }

    private static LdapReferralException ReferralFor(IEnumerable<string> urls)
    {
        var list = urls.ToArray();
        return new LdapReferralException(
            LdapErrors.Describe(LdapErrors.Referral, string.Join(" ", list)), list);
    }
}
