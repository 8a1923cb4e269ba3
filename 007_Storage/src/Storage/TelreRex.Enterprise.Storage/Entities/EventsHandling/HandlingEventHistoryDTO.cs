/*
 * Stores one occurrence of a handling event: the server, channel, event kind and its arguments,
 * the trigger that matched, and the operator actions logged against it. Discriminator tells
 * subclasses apart, and the analytics-server subclass builds entries through Create.
 */
using System;
using System.Collections.Generic;
using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

public abstract class HandlingEventHistoryDTO
{
    public Guid Id { get; init; }
    public string ServerId { get; init; } = string.Empty;
    public LocalDateTime TimeStamp { get; init; }
    public byte ChannelIndex { get; init; }
    public Guid EventId { get; init; }
    public string EventKind { get; init; } = string.Empty;
    public string EventArgs { get; init; } = string.Empty;
    
    public Guid TriggerId { get; init; }
    public TriggerDTO Trigger { get; init; }

    public List<HistoryActionBaseDTO> Actions { get; init; } = [];
    public string Discriminator { get; init; }
}

public class AnalyticsServerHandlingEventHistoryDTO : HandlingEventHistoryDTO
{
    public static AnalyticsServerHandlingEventHistoryDTO Create(
        LocalDateTime timeStamp,
        string serverId,
        uint channelIndex,
        Guid eventId,
        string eventKind,
        string eventArgs,
        Guid triggerId
        ) =>
        new()
        {
            TimeStamp = timeStamp,
            ServerId = serverId,
            ChannelIndex = (byte)channelIndex,
            EventId = eventId,
            EventKind = eventKind,
            EventArgs = eventArgs,
            TriggerId = triggerId
        };
}
