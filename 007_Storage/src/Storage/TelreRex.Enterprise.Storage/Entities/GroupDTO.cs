/*
 * A node in the user group tree: each group may have a parent, and holds child groups and users in
 * lists that start empty.
 */
using System;
using System.Collections.Generic;

namespace TelreRex.Enterprise.Storage.Entities;

public class GroupDTO
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    
    public GroupDTO? ParentGroup { get; set; }

    public List<GroupDTO> Groups { get; set; } = [];
    public List<UserDTO> Users { get; set; } = [];
    public GroupDTO(string name)
    {
        Name = name;
    }
}
