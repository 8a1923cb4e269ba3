/*
 * Keeps a concurrent map of connected video servers, keyed by their identifier, and attaches one
 * shared handler to each server's archive-record-removed event while that server is connected. The
 * connection watcher's Connected event adds a server and subscribes the handler. BeforeDisconnect
 * removes the server and unsubscribes the handler. Dispose detaches everything, and derived
 * classes override ServerOnArchiveRecordRemoved to react.
 */
using System.Collections.Concurrent;
using TelreRex.Archive;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.Servers;

/// <summary>
/// Следит за подключением и отключением видеосерверов и за удалением записей их архивов
/// </summary>
public abstract class VideoServersWatcherBase : IDisposable
{
    private readonly ConcurrentDictionary<VideoServerId, UplinkedServer> _servers = new();
    private readonly Action<TelreRexServer, ArchiveRange> _onArchiveRecordRemoved;

    protected ConnectedVideoServersWatcher ConnectedServers { get; }

    protected VideoServersWatcherBase(ConnectedVideoServersWatcher connectedServers)
    {
        ConnectedServers = connectedServers;
        // The lambda is created once and stored, so the same delegate instance can later be
        // removed with -=; it still dispatches to the virtual override.
        _onArchiveRecordRemoved = (s, r) => ServerOnArchiveRecordRemoved(s, r);
        connectedServers.Connected += ConnectedServersOnConnected;
        connectedServers.BeforeDisconnect += ConnectedServersOnBeforeDisconnect;
    }

    public virtual void Dispose()
    {
        ConnectedServers.Connected -= ConnectedServersOnConnected;
        ConnectedServers.BeforeDisconnect -= ConnectedServersOnBeforeDisconnect;
        foreach (var server in _servers.Values)
            server.ArchiveRecordRemoved -= _onArchiveRecordRemoved;
        _servers.Clear();
    }

    protected virtual void ConnectedServersOnConnected(IConnectedVideoServersWatcher sender, UplinkedServer server)
    {
        // TryAdd makes a repeated Connected for the same key a no-op, so the handler is never
        // attached twice to one server.
        if (_servers.TryAdd(server.Inn, server))
            server.ArchiveRecordRemoved += _onArchiveRecordRemoved;
    }

    protected virtual void ConnectedServersOnBeforeDisconnect(IConnectedServersWatcher<VideoServerId> sender, ServerDescription<VideoServerId> server)
    {
        if (_servers.TryRemove(server.Id, out var removed))
            removed.ArchiveRecordRemoved -= _onArchiveRecordRemoved;
    }

    protected virtual void ServerOnArchiveRecordRemoved(TelreRexServer sender, TimeRange range)
    {
    }
}
