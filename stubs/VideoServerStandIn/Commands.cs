// Stand-in video server (for the maker's TelreRex video server, not to be had): the typed commands (see the usage
// text in StandInOptions.cs). The log messages and user actions are built in the shapes of the SDK stand-in's
// TelreRex.Messaging classes (stubs/TelreRex.VideoServer/Messaging/LogMessages.cs), which the back end reads.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using TelreRex.Archive;
using TelreRex.Messaging;
using TelreRex.Networking.Wire;

namespace VideoServerStandIn;

internal sealed class Commands(StandInServer server, StandInOptions options)
{
    /// <summary>Runs one command line; false for quit.</summary>
    public bool Run(string line)
    {
        var words = Split(line);
        if (words.Count == 0)
            return true;

        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "help":
                    Console.WriteLine(StandInOptions.Usage);
                    break;
                case "status":
                    server.PrintStatus();
                    break;
                case "login":
                    Login(Arg(words, 1, "user"), words.Count > 2 ? ParseAddress(words[2]) : IPAddress.Loopback);
                    break;
                case "logout":
                    Logout(Arg(words, 1, "user"));
                    break;
                case "extuser":
                {
                    var userId = Guid.Parse(Arg(words, 1, "guid"));
                    var internalId = server.AddExternalClient(userId,
                        words.Count > 2 ? ParseAddress(words[2]) : IPAddress.Loopback);
                    StandInServer.Print($"external user {userId} connected: internal id {internalId}");
                    server.Push(new JsonObject
                    {
                        ["type"] = "externalUser", ["userId"] = userId, ["internalId"] = internalId
                    }, "externalUser");
                    break;
                }
                case "log":
                case "action":
                {
                    var kind = Arg(words, 1, "kind");
                    var message = BuildMessage(kind, KeyValues(words.Skip(2)));
                    var type = words[0] == "log" ? "log" : "userAction";
                    server.Push(new JsonObject { ["type"] = type, ["message"] = message }, $"{type} {kind}");
                    break;
                }
                case "archive-remove":
                {
                    var from = ParseTime(Arg(words, 1, "from"));
                    var to = ParseTime(Arg(words, 2, "to"));
                    server.Push(new JsonObject
                    {
                        ["type"] = "archiveRemoved", ["start"] = from, ["end"] = to
                    }, $"archiveRemoved {from:O} .. {to:O}");
                    break;
                }
                case "title":
                    server.SetTitle(string.Join(' ', words.Skip(1)));
                    break;
                case "rename":
                    server.Rename(ChannelArg(Arg(words, 1, "channel")), string.Join(' ', words.Skip(2)));
                    break;
                case "enable":
                    server.Switch(ChannelArg(Arg(words, 1, "channel")), true);
                    break;
                case "disable":
                    server.Switch(ChannelArg(Arg(words, 1, "channel")), false);
                    break;
                case "drop":
                    server.Drop(words.Count > 1
                        ? TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture))
                        : options.Reconnect);
                    break;
                case "quit" or "exit":
                    return false;
                default:
                    StandInServer.Print($"unknown command '{words[0]}' (see help)");
                    break;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException or OverflowException)
        {
            StandInServer.Print($"error: {ex.Message}");
        }

        return true;
    }

    private void Login(string user, IPAddress address)
    {
        if (!server.TryGetUser(user, out var id))
            throw new ArgumentException($"'{user}' is not one of the server's users ({string.Join(",", options.Users)})");

        server.AddLocalClient(id, address);
        StandInServer.Print($"{user} (id {id}) signed in from {address}");
        server.Push(Log(new UserLoginLogMessage { Timestamp = DateTime.UtcNow, SenderName = user, SenderAddress = address }),
            "log userLogin");
    }

    private void Logout(string user)
    {
        if (!server.TryGetUser(user, out var id))
            throw new ArgumentException($"'{user}' is not one of the server's users");
        if (!server.RemoveLocalClient(id))
            throw new ArgumentException($"'{user}' is not signed in");

        StandInServer.Print($"{user} (id {id}) signed out");
        server.Push(Log(new UserLogoutLogMessage { Timestamp = DateTime.UtcNow, SenderName = user, SenderAddress = IPAddress.Loopback }),
            "log userLogout");
    }

    private static JsonObject Log(LogMessage message)
        => new() { ["type"] = "log", ["message"] = WireFormat.ToNode<LogMessage>(message) };

    /// <summary>The message in its wire form (a TelreRex.Messaging class, serialized, with the base members set).</summary>
    private JsonObject BuildMessage(string kind, Dictionary<string, string> values)
    {
        string Value(string key, string fallback) => values.TryGetValue(key, out var v) ? v : fallback;

        var now = DateTime.UtcNow;
        var user = Value("user", "admin");
        var address = ParseAddress(Value("ip", "127.0.0.1"));
        var channel = ChannelArg(Value("channel", "0"));
        var range = new ArchiveRange(ParseTime(Value("from", "now-1h")), ParseTime(Value("to", "now")));

        LogMessage message = kind.ToLowerInvariant() switch
        {
            "text" => new LogMessage { Text = Value("text", "") },
            "login" => new UserLoginLogMessage(),
            "logout" => new UserLogoutLogMessage(),
            "denied" => new AccessDeniedLogMessage { UserName = user, Host = Value("host", address.ToString()) },
            "event" => new EventRaiseLogMessage { EventId = int.Parse(Value("event", "1"), CultureInfo.InvariantCulture) },
            "pin" => new IPCameraOutPinSwitchingLogMessage
            {
                PinIndex = int.Parse(Value("pin", "0"), CultureInfo.InvariantCulture),
                State = Value("state", "on") is "on" or "1" or "true"
            },
            "ptz" => new PtzControlLogMessage(),
            "snapshot" => new SnapshotTakenMessage
            {
                Channel = channel,
                UserId = values.TryGetValue("userid", out var guid) ? new UserGuid(Guid.Parse(guid)) : null,
                MachineName = Value("host", address.ToString()),
                SnapshootTime = ParseTime(Value("time", "now")),
                Description = Value("description", "")
            },
            "realtime" => new UserActionRtFilterMessage
            {
                Channels = Modes(values, channel, RealtimeFilterChannelMode.Watching,
                    RealtimeFilterChannelMode.QuadWatching, RealtimeFilterChannelMode.SoundWatching)
            },
            "archive" or "export" => new UserActionPlayerReportMessage
            {
                IsExport = kind == "export",
                WatchingRange = range,
                Cameras = Modes(values, channel, PlayerFilter.Watching, PlayerFilter.QuadWatching, PlayerFilter.Sound)
            },
            "serverslog" => new UserActionPlayerReportMessage { MiscMask = PlayerMiscMask.ServerLog, WatchingRange = range },
            _ => throw new ArgumentException($"unknown kind '{kind}' (see help)")
        };

        var node = WireFormat.ToNode<LogMessage>(message)!.AsObject();
        node["timestamp"] = now;
        node["senderName"] = kind == "text" ? "system" : user;
        node["senderAddress"] = (kind == "text" ? IPAddress.Any : address).ToString();
        node["channelID"] = channel;
        return node;
    }

    /// <summary>Per channel, up to the highest channel named: watched ones (channels=), quad (quad=), with sound (sound=).</summary>
    private IReadOnlyList<T> Modes<T>(Dictionary<string, string> values, int channel, T watching, T quad, T sound)
        where T : struct, Enum
    {
        var watched = List(values, "channels") ?? [channel];
        var quads = List(values, "quad") ?? [];
        var sounds = List(values, "sound") ?? [];
        var count = Math.Max(server.ChannelsCount, watched.Concat(quads).Concat(sounds).DefaultIfEmpty(-1).Max() + 1);

        return Enumerable.Range(0, count).Select(i =>
        {
            var mode = 0;
            if (watched.Contains(i)) mode |= Convert.ToInt32(watching);
            if (quads.Contains(i)) mode |= Convert.ToInt32(quad);
            if (sounds.Contains(i)) mode |= Convert.ToInt32(sound);
            return (T)Enum.ToObject(typeof(T), mode);
        }).ToList();
    }

    private static List<int>? List(Dictionary<string, string> values, string key)
        => values.TryGetValue(key, out var text)
            ? text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToList()
            : null;

    private int ChannelArg(string text)
    {
        var channel = int.Parse(text, CultureInfo.InvariantCulture);
        return channel >= 0 && channel < server.ChannelsCount
            ? channel
            : throw new ArgumentException($"no channel {channel} (0..{server.ChannelsCount - 1})");
    }

    private static string Arg(List<string> words, int index, string name)
        => index < words.Count ? words[index] : throw new ArgumentException($"'{words[0]}' needs <{name}> (see help)");

    private static IPAddress ParseAddress(string text)
        => IPAddress.TryParse(text, out var address) ? address : throw new ArgumentException($"'{text}' is not an IP address");

    /// <summary>ISO 8601 (UTC unless an offset is given), now, or now-&lt;n&gt;s|m|h|d; the result is UTC.</summary>
    public static DateTime ParseTime(string text)
    {
        var now = DateTime.UtcNow;
        if (text == "now")
            return now;

        if (text.StartsWith("now-", StringComparison.Ordinal) && text.Length > 5)
        {
            var n = double.Parse(text[4..^1], CultureInfo.InvariantCulture);
            return text[^1] switch
            {
                's' => now.AddSeconds(-n),
                'm' => now.AddMinutes(-n),
                'h' => now.AddHours(-n),
                'd' => now.AddDays(-n),
                _ => throw new FormatException($"'{text}': use now-<n>s|m|h|d")
            };
        }

        return DateTime.Parse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }

    private static Dictionary<string, string> KeyValues(IEnumerable<string> words)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var word in words)
        {
            var eq = word.IndexOf('=');
            if (eq <= 0)
                throw new ArgumentException($"'{word}' is not key=value");
            values[word[..eq]] = word[(eq + 1)..];
        }

        return values;
    }

    /// <summary>Splits on white space; "double quotes" keep a word together (key="a b" too).</summary>
    private static List<string> Split(string line)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        var any = false;
        foreach (var ch in line)
        {
            if (ch == '"')
            {
                quoted = !quoted;
                any = true;
            }
            else if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (any)
                    words.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else
            {
                current.Append(ch);
                any = true;
            }
        }

        if (any)
            words.Add(current.ToString());
        return words;
    }
}
