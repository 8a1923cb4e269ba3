// Stand-in for the maker's video-server SDK, namespace TelreRex.Networking (not to be had): the listener video servers
// dial in to, the connection of a server not yet signed in to, and the server once signed in. Written from the
// callers (006 VideoTitlesCache.cs: ServersTitleChanged, ChannelsTitleChanged, TryGetServer; ChannelSettingsReaderWriter
// .TryGetServerHandler; UserIdsMatches.cs: Inn, ExternalUserAuthentificated; UserActionsWatcher.cs, ConnectedUsersWatcher.cs,
// VideoServersStateWatcher.cs: Inn) and from the listener's logger (002 IUplinkServersListenerLogger: connection received,
// unauthorized access, connect / read-properties / accept errors, access level, connection lost / conflict).
//
// The callers give the server id (Inn) the program's own type (VideoServerId), which this library cannot name, so the
// listener and the server are generic in the id type and the program names them through two aliases:
//   global using UplinkServersListener = TelreRex.Networking.UplinkServersListener<TelreRex.Enterprise.Domain.Shared.VideoServerId>;
//   global using UplinkedServer = TelreRex.Networking.UplinkedServer<TelreRex.Enterprise.Domain.Shared.VideoServerId>;
// and makes the listener with new UplinkServersListener(endpoint, VideoServerId.TryCreate).
//
// Flow: Start() listens. A server dials in, is challenged and announces itself (Networking/Wire.cs);
// ConnectionReceived hands over an UplinkConnection (Inn, title, version, public key, signature check, remote host and
// port). The owner keeps it pending, drops it (Dispose), or signs in with LoginAsync(password): on success the server is
// registered (TryGetServer finds it; a server already registered with the same Inn is dropped first), its title and
// channel names are raised, and its pushed messages become events. When its connection goes, it is unregistered and
// raises Disconnected.
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using TelreRex.Networking.Wire;

namespace TelreRex.Networking;

/// <summary>Listens for video servers dialling in (see the file's top comment).</summary>
public sealed class UplinkServersListener<TId> : IDisposable where TId : notnull
{
    /// <summary>Makes an id from the 22 hex characters a server announces.</summary>
    public delegate bool TryParseInnHandler(string? text, [NotNullWhen(true)] out TId? inn);

    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);

    private readonly IPEndPoint _endpoint;
    private readonly TryParseInnHandler _tryParseInn;
    private readonly ConcurrentDictionary<TId, UplinkedServer<TId>> _servers = new();
    private readonly ConcurrentDictionary<WireConnection, byte> _connections = new();
    private readonly CancellationTokenSource _life = new();
    private TcpListener? _listener;

    public UplinkServersListener(IPEndPoint endpoint, TryParseInnHandler tryParseInn)
    {
        _endpoint = endpoint;
        _tryParseInn = tryParseInn;
    }

    /// <summary>The endpoint listened on, once started (the real port when port 0 was asked for).</summary>
    public IPEndPoint LocalEndpoint => (IPEndPoint?)_listener?.LocalEndpoint ?? _endpoint;

    /// <summary>A server dialled in and announced itself; it is not signed in to yet.</summary>
    public event Action<UplinkServersListener<TId>, UplinkConnection<TId>>? ConnectionReceived;

    /// <summary>Accepting a connection, or reading what a server announced, failed.</summary>
    public event Action<UplinkServersListener<TId>, Exception>? AcceptError;

    /// <summary>A signed-in server's title is known or changed.</summary>
    public event Action<TId, string>? ServersTitleChanged;

    /// <summary>A signed-in server's channel name (by channel index) is known or changed.</summary>
    public event Action<TId, int, string>? ChannelsTitleChanged;

    /// <summary>Starts listening. Throws (<see cref="SocketException"/>) when the endpoint can't be listened on.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_life.IsCancellationRequested, this);
        if (_listener is not null)
            return;

        var listener = new TcpListener(_endpoint);
        listener.Start();
        _listener = listener;
        _ = Task.Run(() => AcceptLoopAsync(listener));
    }

    /// <summary>The signed-in server with this id, if connected.</summary>
    public bool TryGetServer(TId inn, [NotNullWhen(true)] out UplinkedServer<TId>? server)
        => _servers.TryGetValue(inn, out server);

    /// <summary>Stops listening and drops every connection.</summary>
    public void Dispose()
    {
        if (_life.IsCancellationRequested)
            return;

        _life.Cancel();
        _listener?.Stop();
        foreach (var connection in _connections.Keys)
            connection.Dispose();
    }

    internal void Register(UplinkedServer<TId> server)
    {
        while (true)
        {
            if (_servers.TryGetValue(server.Inn, out var previous))
            {
                // the same server again (its old connection not yet seen dead): the newer one wins
                previous.Disconnect();
                _servers.TryRemove(new KeyValuePair<TId, UplinkedServer<TId>>(server.Inn, previous));
                continue;
            }

            if (_servers.TryAdd(server.Inn, server))
                break;
        }

        server.Disconnected += s => _servers.TryRemove(new KeyValuePair<TId, UplinkedServer<TId>>(server.Inn, server));
        if (!server.IsConnected)
            _servers.TryRemove(new KeyValuePair<TId, UplinkedServer<TId>>(server.Inn, server));
    }

    internal void RaiseServerTitleChanged(TId inn, string title) => ServersTitleChanged?.Invoke(inn, title);

    internal void RaiseChannelTitleChanged(TId inn, int channel, string name) => ChannelsTitleChanged?.Invoke(inn, channel, name);

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_life.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_life.Token);
            }
            catch (Exception) when (_life.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                AcceptError?.Invoke(this, ex);
                await Task.Delay(TimeSpan.FromMilliseconds(200));
                continue;
            }

            _ = Task.Run(() => HandshakeAsync(client));
        }
    }

    private async Task HandshakeAsync(TcpClient client)
    {
        WireConnection wire;
        try
        {
            wire = new WireConnection(client);
        }
        catch (Exception ex)
        {
            client.Dispose();
            AcceptError?.Invoke(this, ex);
            return;
        }

        _connections[wire] = 0;
        wire.Closed += (closed, cause) => _connections.TryRemove(closed, out _);
        if (_life.IsCancellationRequested)
        {
            wire.Dispose();
            return;
        }

        try
        {
            var nonce = RandomNumberGenerator.GetBytes(32);
            await wire.WriteDirectAsync(new JsonObject
            {
                ["type"] = "challenge",
                ["nonce"] = Convert.ToBase64String(nonce)
            }, _life.Token);

            var hello = await wire.ReadDirectAsync(HelloTimeout, _life.Token);
            if (WireFormat.Type(hello) != "hello")
                throw new InvalidDataException($"{wire.RemoteHost}:{wire.RemotePort} sent '{WireFormat.Type(hello)}' instead of 'hello'");

            var innText = (string?)hello["inn"];
            if (!_tryParseInn(innText, out var inn))
                throw new InvalidDataException($"{wire.RemoteHost}:{wire.RemotePort} announced a bad server id '{innText}'");

            var connection = new UplinkConnection<TId>(this, wire, inn, innText!,
                title: (string?)hello["title"] ?? "",
                version: (string?)hello["version"] ?? "",
                publicKey: FromBase64(hello["publicKey"]),
                nonce: nonce,
                signature: FromBase64(hello["signature"]));

            wire.Start();
            ConnectionReceived?.Invoke(this, connection);
        }
        catch (Exception ex)
        {
            wire.Dispose();
            if (!_life.IsCancellationRequested)
                AcceptError?.Invoke(this, ex);
        }
    }

    private static byte[] FromBase64(JsonNode? node)
    {
        try
        {
            return Convert.FromBase64String((string?)node ?? "");
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("Bad base64 in 'hello'", ex);
        }
    }
}

/// <summary>A video server that dialled in and announced itself, not signed in to yet.</summary>
public sealed class UplinkConnection<TId> : IDisposable where TId : notnull
{
    private readonly UplinkServersListener<TId> _listener;
    private readonly WireConnection _wire;
    private readonly string _innText;
    private readonly byte[] _nonce;
    private readonly byte[] _signature;
    private int _loginStarted;

    internal UplinkConnection(UplinkServersListener<TId> listener, WireConnection wire, TId inn, string innText,
        string title, string version, byte[] publicKey, byte[] nonce, byte[] signature)
    {
        _listener = listener;
        _wire = wire;
        _innText = innText;
        _nonce = nonce;
        _signature = signature;
        Inn = inn;
        Title = title;
        Version = version;
        PublicKey = publicKey;
        _wire.Closed += (_, _) => Closed?.Invoke(this);
    }

    public TId Inn { get; }
    public string Title { get; }
    public string Version { get; }

    /// <summary>The server's public key (SubjectPublicKeyInfo, ECDSA P-256).</summary>
    public byte[] PublicKey { get; }

    public string RemoteHost => _wire.RemoteHost;
    public ushort RemotePort => _wire.RemotePort;
    public bool IsClosed => _wire.IsClosed;

    /// <summary>The connection went (dropped by either side), whether or not it was signed in to.</summary>
    public event Action<UplinkConnection<TId>>? Closed;

    /// <summary>Whether the server signed the listener's challenge with the private key of this public key.</summary>
    public bool VerifySignature(byte[] publicKey)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(WireChallenge.SignedData(_nonce, _innText), _signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Signs in with the password and reads the server's properties (channels, users, access level).
    /// Throws <see cref="UnauthorizedAccessException"/> on a wrong password, <see cref="InvalidDataException"/> on
    /// properties it can't read, <see cref="IOException"/> / <see cref="TimeoutException"/> when the connection fails;
    /// only one login per connection. On success the server is registered with the listener.
    /// </summary>
    public async Task<UplinkedServer<TId>> LoginAsync(string password, CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _loginStarted, 1) != 0)
            throw new InvalidOperationException("A login was already made on this connection");

        JsonObject reply;
        try
        {
            reply = await _wire.RequestAsync("login", new JsonObject { ["password"] = password }, cancellationToken);
        }
        catch (WireErrorException ex) when (ex.Error == "unauthorized")
        {
            _loginStarted = 0;
            throw new UnauthorizedAccessException($"The video server {_innText} refused the password");
        }
        catch (WireErrorException ex)
        {
            _loginStarted = 0;
            throw new InvalidOperationException($"The video server {_innText} refused the login: {ex.Error}", ex);
        }

        var login = WireFormat.Read<WireLoginReply>(reply, "login reply");
        if (login.Channels is null)
            throw new InvalidDataException("The login reply has no channels");

        var server = new UplinkedServer<TId>(_listener, _wire, Inn, Title, Version, login);
        _listener.Register(server);
        server.Start();
        return server;
    }

    /// <summary>Drops the connection.</summary>
    public void Dispose() => _wire.Dispose();
}

/// <summary>A video server that dialled in to the listener, signed in to.</summary>
public sealed class UplinkedServer<TId> : TelreRexServer where TId : notnull
{
    private readonly UplinkServersListener<TId> _listener;

    internal UplinkedServer(UplinkServersListener<TId> listener, WireConnection wire, TId inn, string title,
        string version, WireLoginReply login)
        : base(wire, title, version, login)
    {
        _listener = listener;
        Inn = inn;
    }

    /// <summary>The server's id.</summary>
    public TId Inn { get; }

    /// <summary>A user the back end approved signed in to the server: its Guid and its internal id there.</summary>
    public event Action<UplinkedServer<TId>, Guid, uint>? ExternalUserAuthentificated;

    internal void Start()
    {
        Attach();
        if (!IsConnected)
            return;

        _listener.RaiseServerTitleChanged(Inn, Title);
        foreach (var channel in Channels)
            _listener.RaiseChannelTitleChanged(Inn, channel.ChannelID, channel.Name);
    }

    private protected override void OnTitleChanged(string title) => _listener.RaiseServerTitleChanged(Inn, title);

    private protected override void OnChannelNameChanged(TelreRexChannel channel, string name)
        => _listener.RaiseChannelTitleChanged(Inn, channel.ChannelID, name);

    private protected override void HandleMessage(JsonObject message)
    {
        if (WireFormat.Type(message) != "externalUser")
        {
            base.HandleMessage(message);
            return;
        }

        try
        {
            ExternalUserAuthentificated?.Invoke(this,
                WireFormat.Read<Guid>(message["userId"], "userId"),
                WireFormat.Read<uint>(message["internalId"], "internalId"));
        }
        catch (InvalidDataException)
        {
            // skipped
        }
    }
}
