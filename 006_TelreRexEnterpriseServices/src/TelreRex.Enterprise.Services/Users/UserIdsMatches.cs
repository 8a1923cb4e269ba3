/*
 * Keeps, for each connected video server, a live map from the server's internal numeric user ids
 * to UserId values, so callers can translate those numbers into users. Connection events from the
 * shared watcher create an Entry per server, and each Entry fills its map whenever that server
 * reports an external user authentication. Disconnect events remove and dispose the server's
 * Entry, and OnUserDisconnected removes a user's mappings from every server. Dispose runs once and
 * detaches every handler.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Services.Servers;

namespace TelreRex.Enterprise.Services.Users;

public sealed class UserIdsMatches
    : IUserIdsMatches, IDisposable
{
    private readonly ConnectedVideoServersWatcher _serversWatcher;

    /// <summary>
    /// Keyed by server id; each Entry owns the event subscription to one server and its id map.
    /// </summary>
    private readonly ConcurrentDictionary<VideoServerId, Entry> _entries = new();
    private readonly CancellationTokenSource _lifeTime = new();

    public UserIdsMatches(ConnectedVideoServersWatcher serversWatcher)
    {
        _serversWatcher = serversWatcher;

        _serversWatcher.Connected += OnServerConnected;
        _serversWatcher.BeforeDisconnect += OnBeforeServerDisconnect;
    }

    public void Dispose()
    {
        // The cancelled token serves as the "already disposed" flag, so a second Dispose call does
        // nothing.
        if (_lifeTime.IsCancellationRequested)
            return;

        _lifeTime.Cancel();

        _serversWatcher.Connected -= OnServerConnected;
        _serversWatcher.BeforeDisconnect -= OnBeforeServerDisconnect;

        foreach (var subscription in _entries.Values)
            subscription.Dispose();

        _entries.Clear();
        _lifeTime.Dispose();
    }

    public bool TryGet(VideoServerId serverId,
        uint internalId,
        IServerOperationReporter<VideoServerId> reporter,
        out UserId id)
    {
        if (!_entries.TryGetValue(serverId, out var subscription))
        {
            reporter.ServerNotFound();

            // On a miss the out value is a UserId over Guid.Empty and the method returns false.
            id = new UserId(Guid.Empty);

            return false;
        }

        // An unknown internal id on a known server returns false without calling the reporter.
        return subscription.Matches.TryGetValue(internalId, out id);
    }

    public bool TryGetAllMatches(
        VideoServerId serverId,
        IServerOperationReporter<VideoServerId> reporter,
        [NotNullWhen(true)] out IReadOnlyDictionary<uint, UserId>? userIdsMatches)
    {
        if (!_entries.TryGetValue(serverId, out var subscription))
        {
            reporter.ServerNotFound();
            userIdsMatches = default;

            return false;
        }

        // Hands out the Entry's own concurrent dictionary rather than a snapshot, so callers see
        // later additions and removals.
        userIdsMatches = subscription.Matches;
        return true;
    }

    public void OnUserDisconnected(UserId userId)
    {
        foreach (var entry in _entries.Values)
        {
            // The matching keys are copied into a list before removal, so the dictionary being
            // scanned is not changed during the scan.
            foreach (var key in entry.Matches
                         .Where(pair => pair.Value == userId)
                         .Select(pair => pair.Key)
                         .ToList())
            {
                entry.Matches.TryRemove(key, out _);
            }
        }
    }

    private void OnServerConnected(IConnectedVideoServersWatcher sender, UplinkedServer server)
    {
        // If an entry for this server id already exists, the existing one is kept.
        _entries.TryAdd(server.Inn, new Entry(server));
    }

    private void OnBeforeServerDisconnect(IConnectedServersWatcher<VideoServerId> sender,
        ServerDescription<VideoServerId> description)
    {
        if (!_entries.TryRemove(description.Id, out var subscription))
            return;

        subscription.Dispose();
    }

    /// <summary>
    /// Owns one server's subscription; it must be disposed to detach its handler from the server.
    /// </summary>
    private sealed class Entry
        : IDisposable
    {
        private readonly UplinkedServer _server;

        public ConcurrentDictionary<uint, UserId> Matches { get; } = new();

        public Entry(UplinkedServer server)
        {
            _server = server;

            _server.ExternalUserAuthentificated += OnExternalUserAuthenticated;
        }

        public void Dispose()
        {
            _server.ExternalUserAuthentificated -= OnExternalUserAuthenticated;
        }

        private void OnExternalUserAuthenticated(UplinkedServer sender, Guid guid, uint id)
        {
            // The indexer overwrites, so a second authentication reporting the same internal id
            // replaces the earlier user.
            Matches[id] = new UserId(guid);
        }
    }
}
