using System.Text.Json.Serialization;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;

namespace TelreRex.Enterprise.SDK.API.EventsHandlingConfigApi;

/// <summary>
/// A config group: its roles and triggers.
/// </summary>
public sealed record Group(ConfigGroupId Id, string Name, IReadOnlyList<RoleEntry> Roles, IReadOnlyList<EventTrigger> Triggers);

public sealed record AddGroupRequest(string Name);

public sealed record UpdateGroupRequest(string? Name);

/// <summary>
/// A role in a config group.
/// </summary>
public sealed record RoleEntry(RoleId RoleId, string RoleName, byte Priority, EscalateTimes EscalateTimes);

public sealed record AddRoleRequest(RoleId RoleId, EscalateTimes EscalateTimes);

/// <summary>
/// Change of a role in a config group: null leaves a value as it is.
/// </summary>
public sealed record UpdateRoleRequest(uint? Priority, UpdateEscalateTimesRequest? EscalateTimes);

/// <summary>
/// A trigger of a config group.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(AnalyticsEventTrigger), nameof(AnalyticsEventTrigger))]
[JsonDerivedType(typeof(InvalidEventTrigger), nameof(InvalidEventTrigger))]
public abstract record EventTrigger;

public sealed record AnalyticsEventTrigger(TriggerIdentity Identity, IReadOnlyList<ChannelIdentity> Channels, AnalyticsEventKind EventKind,
    string Expression, HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListIdentity? ToDoList) : EventTrigger;

/// <summary>
/// A trigger that can't be shown as it is, and why.
/// </summary>
public sealed record InvalidEventTrigger(string Error, TriggerIdentity Identity, IReadOnlyList<ChannelIdentity> Channels,
    HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListIdentity? ToDoList) : EventTrigger;

/// <summary>
/// A channel of a trigger, with titles.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(AnalyticsServerChannelIdentity), nameof(AnalyticsServerChannelIdentity))]
public abstract record ChannelIdentity;

public sealed record AnalyticsServerChannelIdentity(AnalyticsServerId ServerId, uint Index, string? ServerTitle, string ChannelTitle)
    : ChannelIdentity;

/// <summary>
/// A channel of a trigger, as a request names it.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(AnalyticsServerChannelId), nameof(AnalyticsServerChannelId))]
public abstract record ChannelId;

public sealed record AnalyticsServerChannelId(AnalyticsServerId ServerId, uint Index) : ChannelId;

[JsonPolymorphic]
[JsonDerivedType(typeof(AddAnalyticsServerEventTriggerRequest), nameof(AddAnalyticsServerEventTriggerRequest))]
public abstract record AddEventTriggerRequest;

public sealed record AddAnalyticsServerEventTriggerRequest(string Name, IReadOnlyList<ChannelId> Channels, AnalyticsEventKind EventKind,
    string Expression, HandlingEventSeverity Severity, TimeSpan SilenceTime, ToDoListId? ToDoListId) : AddEventTriggerRequest;

/// <summary>
/// Change of a trigger: null leaves a value as it is.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(UpdateAnalyticsServerEventTriggerRequest), nameof(UpdateAnalyticsServerEventTriggerRequest))]
public abstract record UpdateEventTriggerRequest;

public sealed record UpdateAnalyticsServerEventTriggerRequest(string? Name, IReadOnlyList<ChannelId>? Channels,
    AnalyticsEventKind? EventKind, string? Expression, HandlingEventSeverity? Severity, TimeSpan? SilenceTime, ToDoListId? ToDoListId)
    : UpdateEventTriggerRequest;

public sealed record ToDoList(ToDoListId Id, string Name, IReadOnlyList<string> Actions);

public sealed record AddToDoListRequest(string Name, IReadOnlyList<string>? Actions);

public sealed record UpdateToDoListRequest(string? Name, IReadOnlyList<string>? Actions);
