/*
 * A named checklist for event handling whose actions are kept together in one string; triggers
 * refer to it by id.
 */
using System;

namespace TelreRex.Enterprise.Storage.Entities.EventsHandling;

public class ToDoListDTO
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    
    public string Actions { get; set; }
    
    public ToDoListDTO(string name, string actions)
    {
        Name = name;
        Actions = actions;
    }
}
