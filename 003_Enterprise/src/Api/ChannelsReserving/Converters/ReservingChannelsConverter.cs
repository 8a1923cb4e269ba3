/*
 * Maps reserved-channel descriptions between the domain and the SDK API. Toward the API, each
 * entry gets the server and channel titles from the titles cache, along with the ids and the
 * priority. From the API, each config becomes a channel id built from the server id and channel
 * index, together with its priority.
 */
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.SDK.API.ChannelsReservingApi;
using DomainReservingChannelDescription = TelreRex.Enterprise.Domain.ChannelsReserving.ReservingChannelDescription;

namespace TelreRex.Enterprise.Api.ChannelsReserving.Converters;

internal static class ReservingChannelsConverter
{
    public static IReadOnlyList<ReservingChannelDescription> Convert(this IReadOnlyList<DomainReservingChannelDescription> descriptions,
        ITitlesCache<VideoServerId> titlesCache)
    {
        // Titles are looked up for each entry at conversion time and put into a new list, so later
        // cache changes do not alter the result.
        return descriptions.Select(d => new ReservingChannelDescription(d.Channel.ServerId, titlesCache.GetServerTitle(d.Channel.ServerId),
            d.Channel.Index, titlesCache.GetChannelTitle(d.Channel), d.Priority)).ToList();
    }

    public static IReadOnlyList<DomainReservingChannelDescription> Convert(this IReadOnlyList<ReservingChannelConfig> configs)
    {
        return configs.Select(c => new DomainReservingChannelDescription(new ChannelId<VideoServerId>(c.ServerId, c.ChannelIndex),
            c.Priority)).ToList();
    }
}
