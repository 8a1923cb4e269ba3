// Stand-in for Novell.Directory.Ldap's LdapException and LdapReferralException (the Novell LDAP client library
// is not served here). Written from its callers (001 UserPermissionsReaderWriter.cs), which match on the start
// of Message: "Connection closed" (server down: retry on a new connection) and "Insufficient Access Rights".
// Errors of System.DirectoryServices.Protocols are translated here.
using System.Diagnostics.CodeAnalysis;
using Sds = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap;

/// <summary>An LDAP error: <see cref="ResultCode"/> is the LDAP result code; Message starts with its name.</summary>
public class LdapException : Exception
{
    public LdapException(string message, int resultCode, Exception? innerException = null)
        : base(message, innerException)
    {
        ResultCode = resultCode;
    }

    /// <summary>The LDAP result code (RFC 4511; 81 and 91 for a lost or failed connection).</summary>
    public int ResultCode { get; }
}

/// <summary>A referral (search continuation reference) met while reading search results; it is not chased.</summary>
public class LdapReferralException : LdapException
{
    internal LdapReferralException(string message, string[] referrals)
        : base(message, LdapErrors.Referral)
    {
        Referrals = referrals;
    }

    internal string[] Referrals { get; }
}

internal static class LdapErrors
{
    public const int NoSuchObject = 32;
    public const int Referral = 10;
    public const int InsufficientAccessRights = 50;
    public const int Timeout = 85;
    public const int ServerDown = 81;
    public const int ConnectError = 91;
    public const int Other = 80;

    // The names the callers match on first; the rest name the code in the same style.
    private static readonly Dictionary<int, string> Names = new()
    {
        [ServerDown] = "Connection closed",
        [ConnectError] = "Connection closed",
        [InsufficientAccessRights] = "Insufficient Access Rights",
        [1] = "Operations Error",
        [2] = "Protocol Error",
        [3] = "Time Limit Exceeded",
        [4] = "Size Limit Exceeded",
        [7] = "Auth Method Not Supported",
        [8] = "Strong Auth Required",
        [Referral] = "Referral",
        [11] = "Admin Limit Exceeded",
        [12] = "Unavailable Critical Extension",
        [16] = "No Such Attribute",
        [17] = "Undefined Attribute Type",
        [18] = "Inappropriate Matching",
        [19] = "Constraint Violation",
        [20] = "Attribute Or Value Exists",
        [21] = "Invalid Attribute Syntax",
        [NoSuchObject] = "No Such Object",
        [34] = "Invalid DN Syntax",
        [48] = "Inappropriate Authentication",
        [49] = "Invalid Credentials",
        [51] = "Busy",
        [52] = "Unavailable",
        [53] = "Unwilling To Perform",
        [64] = "Naming Violation",
        [65] = "Object Class Violation",
        [66] = "Not Allowed On Non-leaf",
        [68] = "Entry Already Exists",
        [Other] = "Other",
        [Timeout] = "Ldap Timeout",
        [87] = "Bad Search Filter",
    };

    public static string Describe(int resultCode, string? details)
    {
        var name = Names.TryGetValue(resultCode, out var known) ? known : $"Ldap Error {resultCode}";
        return string.IsNullOrWhiteSpace(details) ? name : $"{name}: {details.Trim()}";
    }

    /// <summary>The server is gone (or never answered): the connection is no longer usable.</summary>
    public static bool MeansConnectionLost(int resultCode) =>
        resultCode is ServerDown or ConnectError or Timeout;

    /// <summary>
    /// Translates an error of System.DirectoryServices.Protocols (or of a disposed connection) into an
    /// <see cref="LdapException"/>; other exceptions (argument errors and the like) are left as they are.
    /// </summary>
    public static bool TryTranslate(Exception exception, [NotNullWhen(true)] out LdapException? translated)
    {
        translated = exception switch
        {
            LdapException own => own,
            Sds.LdapException e => new LdapException(
                Describe(e.ErrorCode, e.ServerErrorMessage ?? e.Message), e.ErrorCode, e),
            Sds.DirectoryOperationException { Response: { } response } e => new LdapException(
                Describe((int)response.ResultCode, response.ErrorMessage ?? e.Message), (int)response.ResultCode, e),
            Sds.DirectoryException e => new LdapException(Describe(Other, e.Message), Other, e),
            TimeoutException e => new LdapException(Describe(Timeout, e.Message), Timeout, e),
            ObjectDisposedException e => new LdapException(Describe(ConnectError, e.Message), ConnectError, e),
            _ => null
        };
        return translated != null;
    }
}
