/*
 * Groups event handling triggers and role entries under a name, with RolesOrder keeping role ids
 * as a separate list.
 */
using System;
using System.Collections.Generic;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

public class EventsHandlingConfigGroupDTO                                                                                                                
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    
    public List<RoleEntryDTO> Roles { get; set; }
    public List<TriggerDTO> Triggers { get; set; }

    public List<Guid> RolesOrder { get; set; }
                                                                                                         
    public static EventsHandlingConfigGroupDTO Create(string name) =>
        new()
        {
            Name = name,
            Roles = new List<RoleEntryDTO>(),
            Triggers = [],
            RolesOrder = [],
        };

    /// <summary>
    /// One shared instance with a blank name and empty lists; RoleEntryDTO uses it as its default
    /// Group, so anything added to these lists is seen by every holder of this instance.
    /// </summary>
    public static readonly EventsHandlingConfigGroupDTO Empty = Create(string.Empty);
}
