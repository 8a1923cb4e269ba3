using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;

using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace TelreRex.Enterprise.Services.Cache
{
    public abstract class TitlesCache<TId, TServerIdentity> : ITitlesCache<TId> where TId : IServerId where TServerIdentity : ServerIdentity<TId>
    {
        private readonly ConcurrentDictionary<TId, string> _cachedServersNames = new();
        private readonly ConcurrentDictionary<TId, ConcurrentDictionary<uint, string>> _cachedChannelsNames = new();

        public virtual void Start(IReadOnlyList<TServerIdentity> servers)
        {
            foreach(var server in servers)
            {
                if(server.LastKnownTitle is { })
                {
                    _cachedServersNames[server.ServerId] = server.LastKnownTitle;
                }
            }
        }

        public virtual void Stop()
        {
        }

        public string? GetServerTitle(TId id)
        {
            return _cachedServersNames.TryGetValue(id, out var title) ? title : null;
        }

        public string GetChannelTitle(ChannelId<TId> channelId)
        {
            return GetChannelsTitlesCache(channelId.ServerId).TryGetValue(channelId.Index, out var title) ? title : null;
        }

        public IReadOnlyDictionary<uint, string> GetChannelsTitlesCache(TId serverId)
        {
            return _cachedChannelsNames.TryGetValue(serverId, out var channels) ? channels : ImmutableDictionary<uint, string>.Empty;
        }

        protected void UpdateServersTitle(TId serverId, string title)
        {
            if(title is { })
            {
                _cachedServersNames[serverId] = title;
            }
            else
            {
                _cachedServersNames.TryRemove(serverId, out _);
            }
        }

        protected void UpdateChannelsTitles(TId serverId, IDictionary<uint, string> titles)
        {
            _cachedChannelsNames[serverId] = new ConcurrentDictionary<uint, string>(titles);
        }

        protected void UpdateChannelTitle(TId serverId, int channelIndex, string title)
        {
            var channelId = (uint)channelIndex;

            _cachedChannelsNames.AddOrUpdate(serverId,

                _ => title is { }? 
                    new ConcurrentDictionary<uint, string>(new[] { new KeyValuePair<uint, string>(channelId, title) }) : 
                    new ConcurrentDictionary<uint, string>(),

                (_, channels) =>
                {
                    if(title is { })
                    {
                        channels[channelId] = title;
                    }
                    else
                    {
                        channels.TryRemove(channelId, out var _);
                    }

                    return channels;
                });
        }
    }
}
