// Stand-in for the maker's analytics SDK, namespace TelreRex.Analytics.SDK (not to be had). Written from its
// callers only (006 ConnectedAnalyticsServersWatcher.cs): the request parameters, the user's credentials and the
// result types the back end reads, with the members it reads. The HTTP side is in AnalyticServiceHttp.cs; the wire
// format is the one of the stand-in analytics server (stubs/AnalyticsServerStandIn/Program.cs, top comment).
namespace TelreRex.Analytics.SDK;

/// <summary>Where and how one request goes: server address, time limit and (for the sign-in) the user.</summary>
public sealed class RequestParameters
{
    /// <summary>Base address of the analytics server, e.g. http://127.0.0.1:5100/.</summary>
    public required Uri ServerAddress { get; set; }

    /// <summary>Time limit of one request; past it the call throws <see cref="TimeoutException"/>.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The user to sign in as (read by JwtAuthAsync only).</summary>
    public UserCredentials? User { get; set; }

    /// <summary>A copy of these parameters, changed by <paramref name="change"/>; this one stays as it is.</summary>
    public RequestParameters With(Action<RequestParameters> change)
    {
        var copy = new RequestParameters
        {
            ServerAddress = ServerAddress,
            Timeout = Timeout,
            User = User,
        };
        change(copy);
        return copy;
    }
}

/// <summary>Login and password of a user of the analytics server.</summary>
public sealed record UserCredentials(string Login, string Password);

/// <summary>What the server says about itself (needs no sign-in).</summary>
public sealed class ServerInfo
{
    /// <summary>The server's id: a Guid as text.</summary>
    public string ServerID { get; init; } = "";

    /// <summary>The server's API version, e.g. "1.0" (parsed with Version.TryParse).</summary>
    public string ApiVersion { get; init; } = "";

    /// <summary>The server's title.</summary>
    public string Name { get; init; } = "";
}

/// <summary>One analytics channel of the server.</summary>
public sealed class ChannelInfo
{
    public int Index { get; init; }

    public string Name { get; init; } = "";
}

/// <summary>The server's status (the back end only checks that the call succeeds).</summary>
public sealed class ServerStatus
{
    public string State { get; init; } = "";

    public DateTime ServerTime { get; init; }

    public DateTime StartedAt { get; init; }

    public string ApiVersion { get; init; } = "";
}

/// <summary>The server answered with an error status (wrong password, no sign-in, unsupported version...).</summary>
public sealed class AnalyticServiceException : Exception
{
    public int StatusCode { get; }

    public AnalyticServiceException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }
}
