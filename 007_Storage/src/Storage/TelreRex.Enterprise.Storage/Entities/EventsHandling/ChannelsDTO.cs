/*
 * Describes which channels of one server a trigger listens to, split into analytics and video
 * server subclasses, plus a comparer that matches such entries by content rather than by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

public abstract class ChannelsDTO
{
    public Guid Id { get; set; }
    public Guid TriggerId { get; set; }
    public string ServerId { get; set; } = string.Empty;
    public byte[] ChannelIndices { get; set; } = [];
    public string Discriminator { get; set; }
}

public class AnalyticsServerChannelsDTO : ChannelsDTO
{

}

public class VideoServerChannelsDTO : ChannelsDTO
{

}

public class ChannelsDTOContentEqualityComparer : IEqualityComparer<ChannelsDTO>
{
    public bool Equals(ChannelsDTO? x, ChannelsDTO? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (ReferenceEquals(x, null)) return false;
        if (ReferenceEquals(y, null)) return false;
        // Entries of different subclasses never match, even when their server and channels are the
        // same.
        if (x.GetType() != y.GetType()) return false;
        return x.ServerId == y.ServerId && x.ChannelIndices.SequenceEqual(y.ChannelIndices);
    }

    /// <summary>
    /// Indices are XOR-folded from seed 17, so their order does not affect the hash: [1,2] and
    /// [2,1] both give 17^1^2 = 18. Equal sequences therefore always hash alike, as Equals
    /// requires.
    /// </summary>
    public int GetHashCode(ChannelsDTO obj) =>
        HashCode.Combine(obj.ServerId, obj.ChannelIndices.Aggregate(17, (acc, value) => acc ^ value));
}
