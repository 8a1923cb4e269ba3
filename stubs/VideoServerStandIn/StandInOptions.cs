// Stand-in video server (for the maker's TelreRex video server, a separate host not to be had): its command line and
// its typed commands. Written from the back end's callers of the video-server SDK (006 ConnectedUsersWatcher.cs,
// UserActionsWatcher.cs, UserIdsMatches.cs, ChannelSettingsReaderWriter.cs, VideoServersStateWatcher.cs,
// VideoTitlesCache.cs); the usage text below is what --help prints.
using System.Globalization;
using System.Security.Cryptography;

namespace VideoServerStandIn;

internal sealed class StandInOptions
{
    public const string Usage = """
        Stand-in video server (for the maker's TelreRex video server; written from the back end's calls).
        It dials in to the back end's listener (the video-server SDK stand-in, stubs/TelreRex.VideoServer; protocol in
        its Networking/Wire.cs), announces its id, title, version and public key, accepts a login with its own password
        only, then answers the back end and sends what the typed commands say. It dials in again whenever the
        connection goes. Addresses: 127.0.0.1 / localhost only in tests.

        Usage: VideoServerStandIn [options]
          --connect <host:port>    the back end's listener (default: 127.0.0.1:8000)
          --id <22 hex>            server id (INN) (default: random, printed at start)
          --title <text>           server title (default: "Video server stand-in")
          --channels <n>           video channels 0..n-1, each with an audio channel (default: 4)
          --password <p>           the only password accepted for the back end's login (default: masterkey)
          --access-level <n>       access level of the back end's login (default: 255)
          --version <text>         server version announced (default: 5.0.0)
          --key-seed <text>        the ECDSA P-256 key is derived from it, so restarts keep the key (default: the id)
          --users <a,b,...>        the server's own users, ids 1, 2, ... (default: admin,operator)
          --pins <in>,<out>        IP camera input and output pins per channel (default: 2,2)
          --reconnect <seconds>    pause before dialling in again after a drop (default: 1)
          --help                   this text

        Commands on stdin, one per line (words may be "quoted"; stdin's end leaves the server running):
          help                       this text
          status                     channels (name, enabled, audio, settings), clients, approved users
          login <user> [ip]          one of the server's users signs in: a connected client + a userLogin log message
          logout <user>              that user signs out: the client goes + a userLogout log message
          extuser <guid> [ip]        a user the back end approved connects: a connected external client, and
                                     "externalUser" (guid, internal id) is sent
          log <kind> [key=value...]      sends a log message      (TelreRexServer.LogMessage)
          action <kind> [key=value...]   sends a user action      (TelreRexServer.UserAction)
              kinds: text login logout denied event pin ptz snapshot realtime archive export serverslog
              keys:  user=<name> (default admin)  ip=<addr> (default 127.0.0.1)  channel=<n> (default 0)
                     text=<t>  host=<h> (denied)  event=<id>  pin=<n> state=on|off  description=<t>
                     userid=<guid> time=<t> (snapshot)  from=<t> to=<t> (archive, export, serverslog)
                     channels=<0,1,..> quad=<list> sound=<list> (realtime, archive, export; default: channel)
              times: ISO 8601 (UTC unless an offset is given), now, now-<n>s|m|h|d
          archive-remove <from> <to>     the server removed that range of its archive (times as above)
          title <text>               renames the server
          rename <channel> <name>    renames a channel
          enable <channel> | disable <channel>    switches a channel here (the back end hears of it)
          drop [seconds]             drops the connection; dials in again after that pause (default: --reconnect)
          quit                       exits

        Output: one line per event, e.g. "dialled in to 127.0.0.1:8000", "login accepted", "login refused: wrong
        password", "apply channel 1 primary {...}", "channel 1 disabled", "sent userAction ptz", "disconnected".
        """;

    public string Host { get; private set; } = "127.0.0.1";
    public int Port { get; private set; } = 8000;
    public string Id { get; private set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(11));
    public string Title { get; private set; } = "Video server stand-in";
    public int Channels { get; private set; } = 4;
    public string Password { get; private set; } = "masterkey";
    public int AccessLevel { get; private set; } = 255;
    public string Version { get; private set; } = "5.0.0";
    public string? KeySeed { get; private set; }
    public IReadOnlyList<string> Users { get; private set; } = ["admin", "operator"];
    public int InPins { get; private set; } = 2;
    public int OutPins { get; private set; } = 2;
    public TimeSpan Reconnect { get; private set; } = TimeSpan.FromSeconds(1);
    public bool Help { get; private set; }

    public static StandInOptions Parse(string[] args)
    {
        var options = new StandInOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");

            switch (args[i])
            {
                case "--help" or "-h":
                    options.Help = true;
                    break;
                case "--connect":
                {
                    var value = Value();
                    var colon = value.LastIndexOf(':');
                    if (colon <= 0 || !int.TryParse(value[(colon + 1)..], out var port) || port is < 1 or > 65535)
                        throw new ArgumentException($"--connect takes host:port, not '{value}'");
                    options.Host = value[..colon];
                    options.Port = port;
                    break;
                }
                case "--id":
                {
                    var value = Value();
                    if (value.Length != 22 || !value.All(char.IsAsciiHexDigit))
                        throw new ArgumentException($"--id takes 22 hex characters, not '{value}'");
                    options.Id = value.ToUpperInvariant();
                    break;
                }
                case "--title":
                    options.Title = Value();
                    break;
                case "--channels":
                    options.Channels = Number(Value(), "--channels", 0, 256);
                    break;
                case "--password":
                    options.Password = Value();
                    break;
                case "--access-level":
                    options.AccessLevel = Number(Value(), "--access-level", 0, 255);
                    break;
                case "--version":
                    options.Version = Value();
                    break;
                case "--key-seed":
                    options.KeySeed = Value();
                    break;
                case "--users":
                    options.Users = Value().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    break;
                case "--pins":
                {
                    var parts = Value().Split(',');
                    if (parts.Length != 2)
                        throw new ArgumentException("--pins takes <in>,<out>");
                    options.InPins = Number(parts[0], "--pins", 0, 64);
                    options.OutPins = Number(parts[1], "--pins", 0, 64);
                    break;
                }
                case "--reconnect":
                    options.Reconnect = TimeSpan.FromSeconds(double.Parse(Value(), CultureInfo.InvariantCulture));
                    break;
                default:
                    throw new ArgumentException($"Unknown argument '{args[i]}' (see --help)");
            }
        }

        return options;
    }

    private static int Number(string text, string name, int min, int max)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= min && n <= max
            ? n
            : throw new ArgumentException($"{name} takes a number {min}..{max}, not '{text}'");
}
