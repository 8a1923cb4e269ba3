// Stand-in for the maker's video-server SDK, namespace TelreRex (not to be had): the server object. Written from its
// callers only (006 ConnectedUsersWatcher.cs, UserActionsWatcher.cs, ChannelSettingsReaderWriter.cs,
// VideoServersStateWatcher.cs, VideoTitlesCache.cs). These callers name TelreRexServer and TelreRexChannel with no
// TelreRex.* using, so the types sit in the root namespace TelreRex (found from any TelreRex.Enterprise.* namespace).
// A server is made by UplinkServersListener (TelreRex.Networking) after a good login; it talks to the video server
// over the connection the server dialled in on (protocol: Networking/Wire.cs).
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using TelreRex.Archive;
using TelreRex.Messaging;
using TelreRex.Networking.Wire;
using TelreRex.Settings;

namespace TelreRex;

/// <summary>A video server the back end is signed in to.</summary>
public class TelreRexServer
{
    private readonly WireConnection _wire;
    private readonly object _titleSyncRoot = new();
    private string _title;
    private int _disconnected;

    private protected TelreRexServer(WireConnection wire, string title, string version, WireLoginReply login)
    {
        _wire = wire;
        _title = title;
        Version = version;
        AccessLevel = login.AccessLevel;
        Audio = login.Channels.Select(c => new AudioChannel(c.Id, c.AudioEnabled)).ToList();
        Channels = login.Channels.Select(c => new TelreRexChannel(this, c)).ToList();
        Security = new SecurityInfo(login.Users ?? []);
        UserEvents = (login.UserEvents ?? []).Select(e => new UserEvent(e.Id, e.Name)).ToList();
    }

    public string Title
    {
        get { lock (_titleSyncRoot) return _title; }
    }

    public string Version { get; }

    /// <summary>The access level of the back end's login on this server.</summary>
    public int AccessLevel { get; }

    public IReadOnlyList<TelreRexChannel> Channels { get; }

    /// <summary>One audio channel per video channel, by channel index.</summary>
    public IReadOnlyList<AudioChannel> Audio { get; }

    public SecurityInfo Security { get; }

    /// <summary>The server's user events (the ones a user can raise).</summary>
    public IReadOnlyList<UserEvent> UserEvents { get; }

    public bool IsConnected => !_wire.IsClosed;
    public string RemoteHost => _wire.RemoteHost;
    public ushort RemotePort => _wire.RemotePort;

    /// <summary>A message of the server's log (user logins and logouts among them).</summary>
    public event Action<TelreRexServer, LogMessage>? LogMessage;

    /// <summary>A user action the server reports (what users watched, exported, switched...).</summary>
    public event Action<TelreRexServer, LogMessage>? UserAction;

    /// <summary>The server removed a range of its archive.</summary>
    public event Action<TelreRexServer, ArchiveRange>? ArchiveRecordRemoved;

    /// <summary>The connection is gone (dropped by either side). Raised once.</summary>
    public event Action<TelreRexServer>? Disconnected;

    /// <summary>The clients connected to the server now.</summary>
    public async Task<IReadOnlyList<ConnectedClientInfo>> GetConnectedClientsAsync(CancellationToken cancellationToken)
    {
        var reply = await RequestAsync("clients", new JsonObject(), cancellationToken);
        return WireFormat.Read<List<WireClient>>(reply["clients"], "clients")
            .Select(c => new ConnectedClientInfo { IsExternal = c.IsExternal, UserID = c.UserId, HostIP = c.HostIp })
            .ToList();
    }

    /// <summary>
    /// Sends one block of a channel's settings to the server and waits until it has applied them; then the channel
    /// reads them back as its own. <paramref name="report"/> hears what is done. Throws when the server refuses.
    /// </summary>
    public async Task ApplySettingsAsync(SettingsOnServer settings, Action<string> report, CancellationToken cancellationToken)
    {
        var channel = settings.Channel;
        if (!ReferenceEquals(channel.Server, this))
            throw new ArgumentException("The settings belong to a channel of another server", nameof(settings));

        var value = settings.ToJson();
        report($"Applying {settings.Section} settings to channel {channel.ChannelID}");
        try
        {
            await RequestAsync("apply", new JsonObject
            {
                ["channel"] = channel.ChannelID,
                ["section"] = settings.Section,
                ["value"] = value.DeepClone()
            }, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            report($"Channel {channel.ChannelID}: {settings.Section} settings not applied: {ex.Message}");
            throw;
        }

        channel.SetSection(settings.Section, value);
        report($"Channel {channel.ChannelID}: {settings.Section} settings applied");
    }

    /// <summary>Lets in a user the back end approved (the token the user brought from the server).</summary>
    public Task ApproveExternalUserAsync(string token, Guid userId, string userName, string permissionsJson,
        CancellationToken cancellationToken)
        => RequestAsync("approve", new JsonObject
        {
            ["token"] = token, ["userId"] = userId, ["userName"] = userName, ["permissions"] = permissionsJson
        }, cancellationToken);

    /// <summary>Turns away a user the back end refused.</summary>
    public Task RefuseExternalUserAsync(string token, Guid userId, string userName, CancellationToken cancellationToken)
        => RequestAsync("refuse", new JsonObject
        {
            ["token"] = token, ["userId"] = userId, ["userName"] = userName
        }, cancellationToken);

    /// <summary>New permissions of an approved user.</summary>
    public Task SendExternalUserPermissionsAsync(Guid userId, string userName, string permissionsJson,
        CancellationToken cancellationToken)
        => RequestAsync("permissions", new JsonObject
        {
            ["userId"] = userId, ["userName"] = userName, ["permissions"] = permissionsJson
        }, cancellationToken);

    /// <summary>Disconnects an approved user and forgets it.</summary>
    public Task RemoveExternalUserAsync(Guid userId, CancellationToken cancellationToken)
        => RequestAsync("removeUser", new JsonObject { ["userId"] = userId }, cancellationToken);

    /// <summary>Drops the connection (the server dials in again by itself).</summary>
    public void Disconnect() => _wire.Dispose();

    internal void Send(JsonObject message) => _wire.Send(message);

    private async Task<JsonObject> RequestAsync(string type, JsonObject body, CancellationToken cancellationToken)
    {
        try
        {
            return await _wire.RequestAsync(type, body, cancellationToken);
        }
        catch (WireErrorException ex)
        {
            throw new InvalidOperationException($"The video server refused '{type}': {ex.Error}", ex);
        }
    }

    /// <summary>Called once the server is registered: from now on its one-way messages are handled.</summary>
    private protected void Attach()
    {
        _wire.MessageHandler = HandleMessage;
        _wire.Closed += (_, _) => RaiseDisconnected();
        if (_wire.IsClosed)
            RaiseDisconnected();
    }

    private void RaiseDisconnected()
    {
        if (Interlocked.Exchange(ref _disconnected, 1) != 0)
            return;

        OnDisconnected();
        Disconnected?.Invoke(this);
    }

    private protected virtual void OnDisconnected()
    {
    }

    private protected virtual void OnTitleChanged(string title)
    {
    }

    private protected virtual void OnChannelNameChanged(TelreRexChannel channel, string name)
    {
    }

    /// <summary>A one-way message from the server.</summary>
    private protected virtual void HandleMessage(JsonObject message)
    {
        try
        {
            switch (WireFormat.Type(message))
            {
                case "log":
                    LogMessage?.Invoke(this, WireFormat.Read<LogMessage>(message["message"], "message"));
                    break;
                case "userAction":
                    UserAction?.Invoke(this, WireFormat.Read<LogMessage>(message["message"], "message"));
                    break;
                case "archiveRemoved":
                    ArchiveRecordRemoved?.Invoke(this, new ArchiveRange(
                        WireFormat.Read<DateTime>(message["start"], "start"),
                        WireFormat.Read<DateTime>(message["end"], "end")));
                    break;
                case "title":
                {
                    var title = WireFormat.Read<string>(message["title"], "title");
                    lock (_titleSyncRoot)
                        _title = title;
                    OnTitleChanged(title);
                    break;
                }
                case "channelName":
                    if (TryGetChannel(message, out var renamed))
                    {
                        var name = WireFormat.Read<string>(message["name"], "name");
                        renamed.SetName(name);
                        OnChannelNameChanged(renamed, name);
                    }
                    break;
                case "channelState":
                    if (TryGetChannel(message, out var changed))
                    {
                        if (message["enabled"] is { } enabled)
                            changed.SetEnabled((bool)enabled);
                        if (message["audioEnabled"] is { } audioEnabled && changed.ChannelID < Audio.Count)
                            Audio[changed.ChannelID].SetEnabled((bool)audioEnabled);
                    }
                    break;
                case "users":
                    Security.Users.Replace(WireFormat.Read<List<WireUser>>(message["users"], "users"));
                    break;
            }
        }
        catch (InvalidDataException)
        {
            // a malformed message is skipped; the connection stays
        }
    }

    private bool TryGetChannel(JsonObject message, [NotNullWhen(true)] out TelreRexChannel? channel)
    {
        var index = WireFormat.Read<int>(message["channel"], "channel");
        channel = Channels.ElementAtOrDefault(index);
        return channel is not null;
    }

    /// <summary>An audio channel of the server.</summary>
    public sealed class AudioChannel
    {
        private volatile bool _isEnabled;

        internal AudioChannel(int index, bool isEnabled)
        {
            Index = index;
            _isEnabled = isEnabled;
        }

        public int Index { get; }
        public bool IsEnabled => _isEnabled;

        internal void SetEnabled(bool value) => _isEnabled = value;
    }

    /// <summary>The server's security settings: its own users.</summary>
    public sealed class SecurityInfo
    {
        internal SecurityInfo(IReadOnlyList<WireUser> users) => Users = new UsersList(users);

        public UsersList Users { get; }
    }

    /// <summary>The server's own users.</summary>
    public sealed class UsersList
    {
        private readonly object _syncRoot = new();
        private Dictionary<int, (TelreRexUser User, int AccessLevel)> _users = new();

        internal UsersList(IReadOnlyList<WireUser> users) => Replace(users);

        public bool TryGetUserById(int id, [NotNullWhen(true)] out TelreRexUser? user, out int accessLevel)
        {
            lock (_syncRoot)
            {
                if (_users.TryGetValue(id, out var entry))
                {
                    user = entry.User;
                    accessLevel = entry.AccessLevel;
                    return true;
                }
            }

            user = null;
            accessLevel = 0;
            return false;
        }

        internal void Replace(IReadOnlyList<WireUser> users)
        {
            var map = users.ToDictionary(u => u.Id, u => (new TelreRexUser(u.Id, u.Login), u.AccessLevel));
            lock (_syncRoot)
                _users = map;
        }
    }

    /// <summary>A user event of the server.</summary>
    public sealed record UserEvent(int Id, string Name);
}

/// <summary>One of a video server's own users.</summary>
public sealed class TelreRexUser
{
    internal TelreRexUser(int id, string login)
    {
        Id = id;
        Login = login;
    }

    public int Id { get; }
    public string Login { get; }
}
