/*
 * Signs in with Windows authentication through the program's host, with users read from AD below
 * OU=TestUsers, using Kerberos tickets for the service HTTP/localhost issued by the test KDC.
 * Request adds a first Negotiate token to a request. The test exchanges that token at
 * refresh-token, uses the returned body as a bearer token, and also calls an endpoint with
 * Negotiate directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;
using Backend.Tests.Start;
using Xunit;

namespace Backend.Tests.Ad;

/// <summary>
/// Windows sign-in (Negotiate) through the program's own host with users in AD (the users' base OU=TestUsers): Kerberos tickets
/// of the test domain controller's KDC (scripts/test.sh: KRB5_CONFIG, and the keytab of HTTP/localhost as KRB5_KTNAME).
/// </summary>
public class NegotiateSignInTests
{
    /// <summary>
    /// With a null user the request goes out without an Authorization header.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, string uri, string? user, string password)
    {
        var request = new HttpRequestMessage(method, uri);
        if (user == null)
            return request;
        // Client context for realm TEST.LOCAL that asks for a ticket to HTTP/localhost with the
        // given password.
        using var kerberos = new NegotiateAuthentication(new NegotiateAuthenticationClientOptions
        {
            Package = "Kerberos", Credential = new NetworkCredential(user, password, "TEST.LOCAL"), TargetName = "HTTP/localhost"
        });
        // A null incoming blob produces the first token; the test requires Completed, so the
        // exchange must finish in this one step.
        request.Headers.Authorization = new("Negotiate", kerberos.GetOutgoingBlob((string?)null, out var status));
        Assert.Equal(NegotiateAuthenticationStatusCode.Completed, status);
        return request;
    }

    /// <summary>
    /// Reads the domain and name from the userName object of a user description.
    /// </summary>
    private static (string?, string?) Name(JsonElement description)
    {
        var name = description.GetProperty("userName");
        return (name.GetProperty("domain").GetString(), name.GetProperty("name").GetString());
    }

    [Fact]
    public async Task DomainUsersTicket_GetsHimATokenAsDomainBackslashName_AnOutsiderAndNoTicketAreRefused()
    {
        await using var host = await ProgramHost.StartAsync(settings =>
        {
            settings["StorageScheme"]!["Users"] = "AD";
            // The shared AD settings, with the base moved into OU=TestUsers so that only users
            // under it are found.
            settings["LdapConnection"] = JsonSerializer.SerializeToNode(AdUsersRepositoryTests.Domain with
            {
                RootDistinguishedName = "OU=TestUsers," + AdUsersRepositoryTests.Domain.RootDistinguishedName
            });
        });
        using var client = host.Server.CreateClient();

        using var refreshed = await client.SendAsync(Request(HttpMethod.Post, "api/Auth/refresh-token", "alice", "Alic3Pass!x"));
        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        using var byToken = host.Server.CreateClient();
        // The body of the refresh-token response is used as it stands as the bearer token.
        byToken.DefaultRequestHeaders.Authorization = new("Bearer", await refreshed.Content.ReadAsStringAsync());
        Assert.Equal(("TEST", "alice"), Name(await byToken.GetFromJsonAsync<JsonElement>("api/ClientSettings/userDescription")));
        using var description = await client.SendAsync(Request(HttpMethod.Get, "api/ClientSettings/userDescription", "alice", "Alic3Pass!x"));
        Assert.Equal(("TEST", "alice"), Name(await description.Content.ReadFromJsonAsync<JsonElement>()));

        // Administrator gets a valid ticket but is outside the base, so the answer is NotFound
        // rather than Unauthorized.
        using var outsider = await client.SendAsync(Request(HttpMethod.Post, "api/Auth/refresh-token", "Administrator", AdUsersRepositoryTests.Domain.Password));
        Assert.Equal(HttpStatusCode.NotFound, outsider.StatusCode);
        // With no ticket at all the request is refused as Unauthorized.
        using var anonymous = await client.SendAsync(Request(HttpMethod.Post, "api/Auth/refresh-token", null, ""));
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }
}
