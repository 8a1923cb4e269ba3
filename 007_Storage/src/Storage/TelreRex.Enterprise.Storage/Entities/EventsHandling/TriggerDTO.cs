/*
 * Models what starts event handling: a named trigger with a severity, a NodaTime silence time, the
 * channels it watches, an optional group and an optional to-do list. Analytics and external-signal
 * triggers add an event kind and an argument expression. Their Create factories fill the same
 * fields in the same way and leave the to-do list unset.
 */
using System;
using System.Collections.Generic;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

public abstract class TriggerDTO
{
    public Guid Id { get; set; }
    /// <summary>
    /// Nullable, so a trigger may exist outside any group, even though both factories set one.
    /// </summary>
    public Guid? GroupId { get; set; }
    public EventsHandlingConfigGroupDTO? Group { get; set; }
    /// <summary>
    /// Has no initializer, so it is null unless Create sets it or the relation is loaded.
    /// </summary>
    public List<ChannelsDTO> Channels { get; set; }
    public string Name { get; set; }
    public HandlingEventSeverity Severity { get; set; }
    public Duration SilenceTime { get; set; }
    public Guid? ToDoListId { get; set; }
    public ToDoListDTO? ToDoList { get; set; }
}

public class AnalyticsEventTriggerDTO : TriggerDTO
{
    /// <summary>
    /// The expression argument is stored in Args, and GroupId and Group both come from group, which
    /// must not be null.
    /// </summary>
    public static AnalyticsEventTriggerDTO Create(
        EventsHandlingConfigGroupDTO group,
        List<ChannelsDTO> channels,
        string eventKind,
        string expression,
        string name,
        HandlingEventSeverity severity,
        Duration silenceTime) =>
        new()
        {
            GroupId = group.Id,
            Group = group,
            Channels = channels,
            Name = name,
            Severity = severity,
            SilenceTime = silenceTime,
            EventKind = eventKind,
            Args = expression
        };
    
    public string EventKind { get; set; }
    public string Args { get; set; }
}

public class ExternalSignalEventTriggerDTO : TriggerDTO
{
    
    /// <summary>
    /// Same field mapping as AnalyticsEventTriggerDTO.Create; only the resulting subclass differs.
    /// </summary>
    public static ExternalSignalEventTriggerDTO Create(
        EventsHandlingConfigGroupDTO group,
        List<ChannelsDTO> channels,
        string eventKind,
        string expression,
        string name,
        HandlingEventSeverity severity,
        Duration silenceTime) =>
        new()
        {
            GroupId = group.Id,
            Group = group,
            Channels = channels,
            Name = name,
            Severity = severity,
            SilenceTime = silenceTime,
            EventKind = eventKind,
            Args = expression
        };
    
    public string EventKind { get; set; }
    public string Args { get; set; }
}
