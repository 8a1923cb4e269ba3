/*
 * Binds a role to an event handling group, with a NodaTime escalation delay for each severity
 * level from low to critical.
 */
using System;
using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

public class RoleEntryDTO
{
    /// <summary>
    /// Sets both GroupId and Group from group, so group.Id must already hold its final value; the
    /// hiSeverityEscalateTime argument goes into HighSeverityEscalateTime.
    /// </summary>
    public static RoleEntryDTO Create(
        EventsHandlingConfigGroupDTO group,
        Guid roleId,
        Duration lowSeverityEscalateTime,
        Duration mediumSeverityEscalateTime,
        Duration hiSeverityEscalateTime,
        Duration criticalSeverityEscalateTime) =>
        new()
        {
            GroupId = group.Id,
            RoleId = roleId,
            Group = group,
            LowSeverityEscalateTime = lowSeverityEscalateTime,
            MediumSeverityEscalateTime = mediumSeverityEscalateTime,
            HighSeverityEscalateTime = hiSeverityEscalateTime,
            CriticalSeverityEscalateTime = criticalSeverityEscalateTime
        };

    public Guid GroupId { get; set; }
    public Guid RoleId { get; set; }
    
    public Duration LowSeverityEscalateTime { get; set; }
    public Duration MediumSeverityEscalateTime { get; set; }
    public Duration HighSeverityEscalateTime { get; set; }
    public Duration CriticalSeverityEscalateTime { get; set; }
    
    /// <summary>
    /// Defaults to the shared EventsHandlingConfigGroupDTO.Empty instead of null, so an entry built
    /// without Create points at that shared group.
    /// </summary>
    public EventsHandlingConfigGroupDTO Group { get; set; } = EventsHandlingConfigGroupDTO.Empty;
}
