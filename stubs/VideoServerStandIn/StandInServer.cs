// Stand-in video server (for the maker's TelreRex video server, not to be had): its state and its side of the
// protocol (stubs/TelreRex.VideoServer/Networking/Wire.cs). Written from the back end's callers of the video-server
// SDK: it keeps what the back end reads (channels with names, enabled state, audio, pins and settings blocks; its own
// users; connected clients) and what the back end sends (applied settings, channel switches, approved users and their
// permissions).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelreRex.Networking.Wire;

namespace VideoServerStandIn;

internal sealed class StandInServer
{
    private readonly StandInOptions _options;
    private readonly ECDsa _key;
    private readonly object _syncRoot = new();
    private readonly List<Channel> _channels;
    private readonly List<(int Id, string Login)> _users;
    private readonly List<Client> _clients = new();
    private readonly Dictionary<Guid, ApprovedUser> _approved = new();
    private readonly CancellationTokenSource _quit = new();
    private string _title;
    private WireConnection? _wire;
    private bool _signedIn;
    private TimeSpan? _nextPause;
    private int _nextInternalId = 1000;

    public StandInServer(StandInOptions options)
    {
        _options = options;
        _title = options.Title;
        _key = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = SHA256.HashData(Encoding.UTF8.GetBytes(options.KeySeed ?? options.Id))
        });
        _users = options.Users.Select((login, i) => (i + 1, login)).ToList();
        _channels = Enumerable.Range(0, options.Channels).Select(i => new Channel(i, options)).ToList();
    }

    public static readonly UserEvent[] UserEvents = [new(1, "Alarm"), new(2, "Door open"), new(3, "Manual recording")];

    public string PublicKeyBase64 => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public CancellationToken Quitting => _quit.Token;

    public static void Print(string line) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {line}");

    /// <summary>Dials in, serves the connection until it goes, pauses, and again, until quit.</summary>
    public async Task RunAsync()
    {
        while (!_quit.IsCancellationRequested)
        {
            try
            {
                await ServeOneConnectionAsync();
            }
            catch (Exception ex) when (!_quit.IsCancellationRequested)
            {
                Print($"connection failed: {ex.Message}");
            }

            TimeSpan pause;
            lock (_syncRoot)
            {
                pause = _nextPause ?? _options.Reconnect;
                _nextPause = null;
            }

            try
            {
                await Task.Delay(pause, _quit.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    public void Quit()
    {
        _quit.Cancel();
        WireConnection? wire;
        lock (_syncRoot)
            wire = _wire;
        wire?.Dispose();
    }

    /// <summary>Drops the connection (if any); the next dial-in waits <paramref name="pause"/>.</summary>
    public void Drop(TimeSpan? pause)
    {
        WireConnection? wire;
        lock (_syncRoot)
        {
            wire = _wire;
            _nextPause = pause;
        }

        if (wire is null)
        {
            Print("not connected");
            return;
        }

        Print("dropping the connection");
        wire.Dispose();
    }

    private async Task ServeOneConnectionAsync()
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(_options.Host, _options.Port, _quit.Token);
        }
        catch
        {
            client.Dispose();
            throw;
        }

        using var wire = new WireConnection(client);
        var closed = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        wire.Closed += (_, cause) => closed.TrySetResult(cause);
        Print($"dialled in to {_options.Host}:{_options.Port}");

        var challenge = await wire.ReadDirectAsync(TimeSpan.FromSeconds(10), _quit.Token);
        if (WireFormat.Type(challenge) != "challenge")
            throw new InvalidDataException($"expected a challenge, got '{WireFormat.Type(challenge)}'");
        var nonce = Convert.FromBase64String((string?)challenge["nonce"] ?? "");

        string title;
        lock (_syncRoot)
            title = _title;
        await wire.WriteDirectAsync(new JsonObject
        {
            ["type"] = "hello",
            ["inn"] = _options.Id,
            ["title"] = title,
            ["version"] = _options.Version,
            ["publicKey"] = PublicKeyBase64,
            ["signature"] = Convert.ToBase64String(
                _key.SignData(WireChallenge.SignedData(nonce, _options.Id), HashAlgorithmName.SHA256))
        }, _quit.Token);
        Print($"announced {_options.Id} \"{title}\" version {_options.Version}; waiting for the back end's login");

        wire.RequestHandler = HandleRequestAsync;
        wire.MessageHandler = HandleMessage;
        lock (_syncRoot)
        {
            _wire = wire;
            _signedIn = false;
        }

        wire.Start();
        var cause = await closed.Task;

        lock (_syncRoot)
        {
            if (ReferenceEquals(_wire, wire))
                _wire = null;
            _signedIn = false;
        }

        Print(cause is null ? "disconnected" : $"disconnected: {cause.Message}");
    }

    /// <summary>Sends a one-way message once signed in to; says so and sends nothing otherwise.</summary>
    public bool Push(JsonObject message, string what)
    {
        WireConnection? wire;
        lock (_syncRoot)
            wire = _signedIn ? _wire : null;

        if (wire is null)
        {
            Print($"not signed in to by the back end: {what} not sent");
            return false;
        }

        try
        {
            wire.Send(message);
            Print($"sent {what}");
            return true;
        }
        catch (IOException ex)
        {
            Print($"{what} not sent: {ex.Message}");
            return false;
        }
    }

    private Task<JsonObject> HandleRequestAsync(JsonObject request)
    {
        var type = WireFormat.Type(request);
        lock (_syncRoot)
        {
            if (type == "login")
                return Task.FromResult(Login((string?)request["password"]));

            if (!_signedIn)
                throw new InvalidOperationException("not signed in");

            return Task.FromResult(type switch
            {
                "clients" => Clients(),
                "apply" => Apply(request),
                "approve" => Approve(request),
                "refuse" => Refuse(request),
                "permissions" => Permissions(request),
                "removeUser" => RemoveUser(request),
                _ => throw new InvalidOperationException($"unknown request '{type}'")
            });
        }
    }

    private JsonObject Login(string? password)
    {
        if (password != _options.Password)
        {
            Print("login refused: wrong password");
            throw new InvalidOperationException("unauthorized");
        }

        _signedIn = true;
        Print("login accepted");
        return new JsonObject
        {
            ["accessLevel"] = _options.AccessLevel,
            ["channels"] = new JsonArray(_channels.Select(c => (JsonNode)c.ToJson()).ToArray()),
            ["users"] = UsersJson(),
            ["userEvents"] = WireFormat.ToNode(UserEvents.Select(e => new WireUserEvent(e.Id, e.Name)).ToList())
        };
    }

    private JsonNode? UsersJson()
        => WireFormat.ToNode(_users.Select(u => new WireUser(u.Id, u.Login, u.Login == "admin" ? 255 : 10)).ToList());

    private JsonObject Clients()
        => new()
        {
            ["clients"] = WireFormat.ToNode(_clients
                .Select(c => new WireClient(c.IsExternal, c.UserId, WireChallenge.ToHostIp(c.Address)))
                .ToList())
        };

    private JsonObject Apply(JsonObject request)
    {
        var channel = GetChannel(request["channel"]);
        var section = (string?)request["section"] ?? throw new InvalidOperationException("no section");
        if (request["value"] is not JsonObject value)
            throw new InvalidOperationException("no value");

        channel.Settings[section] = (JsonObject)value.DeepClone();
        Print($"apply channel {channel.Id} {section} {value.ToJsonString()}");

        if (section == "common" && (string?)value["name"] is { Length: > 0 } name && name != channel.Name)
        {
            channel.Name = name;
            _wire?.Send(new JsonObject { ["type"] = "channelName", ["channel"] = channel.Id, ["name"] = name });
            Print($"channel {channel.Id} renamed \"{name}\"");
        }

        return new JsonObject();
    }

    private JsonObject Approve(JsonObject request)
    {
        var userId = Guid.Parse((string?)request["userId"] ?? "");
        var userName = (string?)request["userName"] ?? "";
        var permissions = (string?)request["permissions"] ?? "";
        var internalId = _approved.TryGetValue(userId, out var known) ? known.InternalId : _nextInternalId++;
        _approved[userId] = new ApprovedUser(userId, userName, internalId, permissions);
        _clients.RemoveAll(c => c.IsExternal && c.UserId == internalId);
        _clients.Add(new Client(true, internalId, IPAddress.Loopback));
        Print($"approved {userName} ({userId}) with token {(string?)request["token"]}: internal id {internalId}, permissions {permissions}");

        _wire?.Send(new JsonObject { ["type"] = "externalUser", ["userId"] = userId, ["internalId"] = internalId });
        return new JsonObject();
    }

    private JsonObject Refuse(JsonObject request)
    {
        Print($"refused {(string?)request["userName"]} ({(string?)request["userId"]}) with token {(string?)request["token"]}");
        return new JsonObject();
    }

    private JsonObject Permissions(JsonObject request)
    {
        var userId = Guid.Parse((string?)request["userId"] ?? "");
        var userName = (string?)request["userName"] ?? "";
        var permissions = (string?)request["permissions"] ?? "";
        var internalId = _approved.TryGetValue(userId, out var known) ? known.InternalId : _nextInternalId++;
        _approved[userId] = new ApprovedUser(userId, userName, internalId, permissions);
        Print($"permissions of {userName} ({userId}): {permissions}");
        return new JsonObject();
    }

    private JsonObject RemoveUser(JsonObject request)
    {
        var userId = Guid.Parse((string?)request["userId"] ?? "");
        if (_approved.Remove(userId, out var removed))
            _clients.RemoveAll(c => c.IsExternal && c.UserId == removed.InternalId);
        Print($"removed user {userId}{(removed is null ? " (unknown)" : $" {removed.UserName}")}");
        return new JsonObject();
    }

    private void HandleMessage(JsonObject message)
    {
        if (WireFormat.Type(message) != "channelState")
            return;

        lock (_syncRoot)
        {
            var channel = GetChannel(message["channel"]);
            if (message["enabled"] is { } enabled)
            {
                channel.Enabled = (bool)enabled;
                Print($"channel {channel.Id} {(channel.Enabled ? "enabled" : "disabled")} by the back end");
            }

            if (message["audioEnabled"] is { } audio)
            {
                channel.AudioEnabled = (bool)audio;
                Print($"channel {channel.Id} audio {(channel.AudioEnabled ? "enabled" : "disabled")} by the back end");
            }
        }
    }

    private Channel GetChannel(JsonNode? index)
    {
        var i = index is null ? -1 : (int)index;
        return i >= 0 && i < _channels.Count ? _channels[i] : throw new InvalidOperationException($"no channel {i}");
    }

    // ---- typed commands (Commands.cs) call these ----

    public bool TryGetUser(string login, out int id)
    {
        lock (_syncRoot)
        {
            var user = _users.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));
            id = user.Id;
            return user.Login is not null;
        }
    }

    public void AddLocalClient(int userId, IPAddress address)
    {
        lock (_syncRoot)
            _clients.Add(new Client(false, userId, address));
    }

    public bool RemoveLocalClient(int userId)
    {
        lock (_syncRoot)
        {
            var index = _clients.FindIndex(c => !c.IsExternal && c.UserId == userId);
            if (index < 0)
                return false;
            _clients.RemoveAt(index);
            return true;
        }
    }

    public int AddExternalClient(Guid userId, IPAddress address)
    {
        lock (_syncRoot)
        {
            var internalId = _approved.TryGetValue(userId, out var known) ? known.InternalId : _nextInternalId++;
            _approved[userId] = known ?? new ApprovedUser(userId, "", internalId, "");
            _clients.RemoveAll(c => c.IsExternal && c.UserId == internalId);
            _clients.Add(new Client(true, internalId, address));
            return internalId;
        }
    }

    public void SetTitle(string title)
    {
        lock (_syncRoot)
            _title = title;
        Print($"title \"{title}\"");
        Push(new JsonObject { ["type"] = "title", ["title"] = title }, "title");
    }

    public void Rename(int channel, string name)
    {
        lock (_syncRoot)
            GetChannel(channel).Name = name;
        Print($"channel {channel} renamed \"{name}\"");
        Push(new JsonObject { ["type"] = "channelName", ["channel"] = channel, ["name"] = name }, "channelName");
    }

    public void Switch(int channel, bool enabled)
    {
        lock (_syncRoot)
            GetChannel(channel).Enabled = enabled;
        Print($"channel {channel} {(enabled ? "enabled" : "disabled")}");
        Push(new JsonObject { ["type"] = "channelState", ["channel"] = channel, ["enabled"] = enabled }, "channelState");
    }

    public int ChannelsCount => _channels.Count;

    public void PrintStatus()
    {
        lock (_syncRoot)
        {
            Print($"server {_options.Id} \"{_title}\": {(_wire is null ? "not connected" : _signedIn ? "signed in to" : "connected, not signed in to")}");
            foreach (var c in _channels)
            {
                Print($"  channel {c.Id} \"{c.Name}\" {(c.Enabled ? "enabled" : "disabled")}, audio {(c.AudioEnabled ? "on" : "off")}");
                foreach (var (section, value) in c.Settings)
                    Print($"    {section} {value.ToJsonString()}");
            }

            Print($"  clients: {(_clients.Count == 0 ? "none" : string.Join(", ", _clients.Select(c => $"{(c.IsExternal ? "external" : "local")} {c.UserId} {c.Address}")))}");
            foreach (var user in _approved.Values)
                Print($"  approved {user.UserName} ({user.UserId}) internal id {user.InternalId}: {user.Permissions}");
        }
    }

    private sealed record Client(bool IsExternal, int UserId, IPAddress Address);

    private sealed record ApprovedUser(Guid UserId, string UserName, int InternalId, string Permissions);

    public sealed record UserEvent(int Id, string Name);

    private sealed class Channel
    {
        public Channel(int id, StandInOptions options)
        {
            Id = id;
            Name = $"Camera {id + 1}";
            Settings["common"] = new JsonObject { ["name"] = Name, ["description"] = $"{options.Title}, channel {id}" };
            Settings["primary"] = new JsonObject
            {
                ["cameraAddress"] = $"rtsp://127.0.0.1:554/{options.Id}/{id}", ["login"] = "admin", ["password"] = ""
            };
            Settings["workingMode"] = new JsonObject { ["mode"] = "Continuous" };
            InPins = Enumerable.Range(0, options.InPins).Select(k => new WirePin($"in{k}", $"Input {k + 1}")).ToList();
            OutPins = Enumerable.Range(0, options.OutPins).Select(k => new WirePin($"out{k}", $"Relay {k + 1}")).ToList();
        }

        public int Id { get; }
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public bool AudioEnabled { get; set; }
        public Dictionary<string, JsonObject> Settings { get; } = new();
        public IReadOnlyList<WirePin> InPins { get; }
        public IReadOnlyList<WirePin> OutPins { get; }

        public JsonObject ToJson()
            => (JsonObject)WireFormat.ToNode(new WireChannel(Id, Name, Enabled, AudioEnabled, InPins, OutPins,
                Settings.ToDictionary(p => p.Key, p => (JsonObject)p.Value.DeepClone())))!;
    }
}
