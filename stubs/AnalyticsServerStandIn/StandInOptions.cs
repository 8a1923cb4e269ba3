// Stand-in analytics server (for the maker's analytics server, a separate host not to be had): its command line.
// Written from the back end's callers (006 ConnectedAnalyticsServersWatcher.cs, 004 JwtFactory.cs); the usage text
// below is what --help prints, and Program.cs's top comment says the same.
using System.Globalization;

namespace AnalyticsServerStandIn;

internal sealed class StandInOptions
{
    public const string Usage = """
        Stand-in analytics server (for the maker's TelreRex analytics server; written from the back end's calls).
        HTTP on 127.0.0.1 only.

        Usage: AnalyticsServerStandIn --port <n> --password <p> [options]
          --port <n>               TCP port on 127.0.0.1 (required)
          --password <p>           password of the service user (required)
          --login <name>           login of the service user (default: ExternalAuthService, the back end's)
          --id <guid>              server id (default: a new Guid, printed at start)
          --name <title>           server title (default: "Analytics stand-in")
          --channels <count>       analytics channels 0..count-1 (default: 4)
          --channel-indexes <list> analytics channels with these indexes, e.g. 0,2,5 (instead of --channels)
          --api-version <x.y>      API version reported (default: 1.0)
          --key <base64>           the key (>= 32 bytes) handed out by api/access/key; every JWT this server takes
                                   is checked with it (default: 32 random bytes, printed at start)
          --keep-alive <seconds>   comment line sent on idle event streams (default: 15)
          --help                   this text

        HTTP (JSON, camelCase; error bodies {"error": "..."}):
          GET  /api/server/info       no sign-in  -> {"serverId":"<guid>","apiVersion":"1.0","name":"<title>"}
          POST /api/auth/jwt          body {"login":"ExternalAuthService","password":"..."}
                                      -> 200 {"token":"<jwt>","expires":"<utc>"} | 401 {"error":"wrong login or password"}
          GET  /api/access/key        Bearer <sign-in jwt> -> {"key":"<base64>"}
          GET  /api/channels          Bearer <sign-in jwt> -> [{"index":0,"name":"Analytics channel 0"}, ...]
          GET  /api/status?apiVersion=<x.y>  Bearer <sign-in jwt>
                                      -> {"state":"Running","serverTime":"<utc>","startedAt":"<utc>","apiVersion":"1.0"}
                                      | 400 if the major version differs from the server's
          POST /api/events/stream     Bearer <events jwt>; body {"channels": {"<channel index>": ["<kind>", ...], ...}}
                                      -> 200 text/event-stream (server-sent events), open until the client, the
                                         server (stop, drop) or a broken connection ends it
          PUT  /api/events/stream/<streamId>  Bearer <events jwt>; same body: replaces that stream's subscription
                                      -> 204 | 404 if no such open stream

        JWTs: HMAC-SHA256 with the key above, issuer "TelreRex.Analytics", audience "TelreRex.Client", lifetime
        checked (1 min skew), no "kid" needed. The sign-in JWT (60 min) has role "Service"; the events stream needs a
        role claim (JWT "role", or the long ClaimTypes.Role name) whose value, split at commas, holds
        "EventsHandling": what the back end's JwtFactory.TryCreateToken mints for
        AuthenticatedUser<AnalyticsServerPermissions>(..., EventsHandling) with this server's key. 401 without a
        valid token, 403 with a valid one lacking the role.

        Event stream (UTF-8, each message ends with an empty line):
          event: subscribed
          data: {"streamId":"<guid>","channels":{"0":["motion"]}}          first message, once

          id: <event guid>
          event: analytics
          data: {"id":"<event guid>","kind":"<kind>","args":"<text>","channel":<uint>,"timestamp":"<ISO 8601 UTC, Z>"}

          : keep-alive                                                     comment, when idle
        An event goes to a stream when its channel index is a key of the subscription and its kind (ordinal,
        case-sensitive) is in that key's list. Nothing is replayed: only events after the subscription.

        Commands on stdin (one a line):
          event <channel> <kind> [args...]  emit an event (args: the rest of the line, may be empty)
          name <title>                      change the server's title
          subscribers                       list the open event streams
          drop                              end all open event streams (clients see the stream end)
          help                              this list
          stop                              stop the server (so do Ctrl+C and SIGTERM)
        Stdout: "READY http://127.0.0.1:<port> id=<guid>" once listening; one line per sign-in, stream and event
        ("EMITTED <event guid> channel=<n> kind=<kind> subscribers=<count>").
        """;

    public int Port { get; private set; }

    public string Password { get; private set; } = "";

    public string Login { get; private set; } = "ExternalAuthService";

    public Guid Id { get; private set; } = Guid.NewGuid();

    public string Name { get; private set; } = "Analytics stand-in";

    public IReadOnlyList<uint> Channels { get; private set; } = [0, 1, 2, 3];

    public string ApiVersion { get; private set; } = "1.0";

    public byte[] Key { get; private set; } = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);

    public TimeSpan KeepAlive { get; private set; } = TimeSpan.FromSeconds(15);

    public bool Help { get; private set; }

    /// <summary>Parses the command line; null and an error text if it is wrong.</summary>
    public static StandInOptions? TryParse(string[] args, out string error)
    {
        var options = new StandInOptions();
        bool portSet = false, passwordSet = false;
        error = "";
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i];
            if (name is "--help" or "-h" or "-?")
            {
                options.Help = true;
                return options;
            }

            if (i + 1 >= args.Length)
            {
                error = $"{name}: value missing";
                return null;
            }

            var value = args[++i];
            switch (name)
            {
                case "--port":
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
                    {
                        error = $"--port: '{value}' isn't a port";
                        return null;
                    }

                    options.Port = port;
                    portSet = true;
                    break;
                case "--password":
                    options.Password = value;
                    passwordSet = true;
                    break;
                case "--login":
                    options.Login = value;
                    break;
                case "--id":
                    if (!Guid.TryParse(value, out var id))
                    {
                        error = $"--id: '{value}' isn't a Guid";
                        return null;
                    }

                    options.Id = id;
                    break;
                case "--name":
                    options.Name = value;
                    break;
                case "--channels":
                    if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var count) || count > 1024)
                    {
                        error = $"--channels: '{value}' isn't a count (0..1024)";
                        return null;
                    }

                    options.Channels = Enumerable.Range(0, (int)count).Select(c => (uint)c).ToList();
                    break;
                case "--channel-indexes":
                    var indexes = new List<uint>();
                    foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        if (!uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                        {
                            error = $"--channel-indexes: '{part}' isn't a channel index";
                            return null;
                        }

                        indexes.Add(index);
                    }

                    options.Channels = indexes.Distinct().Order().ToList();
                    break;
                case "--api-version":
                    if (!Version.TryParse(value, out _))
                    {
                        error = $"--api-version: '{value}' isn't a version";
                        return null;
                    }

                    options.ApiVersion = value;
                    break;
                case "--key":
                    try
                    {
                        options.Key = Convert.FromBase64String(value);
                    }
                    catch (FormatException)
                    {
                        error = "--key: not base64";
                        return null;
                    }

                    if (options.Key.Length < 32)
                    {
                        error = "--key: at least 32 bytes are needed for HMAC-SHA256";
                        return null;
                    }

                    break;
                case "--keep-alive":
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) || seconds < 1)
                    {
                        error = $"--keep-alive: '{value}' isn't a number of seconds";
                        return null;
                    }

                    options.KeepAlive = TimeSpan.FromSeconds(seconds);
                    break;
                default:
                    error = $"unknown option {name}";
                    return null;
            }
        }

        if (!portSet || !passwordSet)
        {
            error = "--port and --password are required";
            return null;
        }

        return options;
    }
}
