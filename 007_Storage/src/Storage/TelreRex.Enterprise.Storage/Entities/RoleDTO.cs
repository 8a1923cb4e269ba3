/*
 * Persists a role: its name, optional profile, local security flags, member users, child and
 * parent roles, and server and analytics server permissions. ToRoleDescription turns it into the
 * domain description, and ToLocalSecurity supplies the flags for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Storage.Entities;

public class RoleDTO
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string? ProfileName { get; set; }

    public bool PutWatermark { get; set; }
    public bool ForbidSnapshots { get; set; }
    public bool ForbidArchiveExport { get; set; }
    public bool ForbidReports { get; set; }
    public bool ForbidSettings { get; set; }
    
    public List<UserDTO> Users { get; set; } = [];
    public List<RoleDTO> Roles { get; set; } = [];

    public List<ServerPermissionDTO> ServerPermissions { get; set; } = [];
    public List<RoleDTO> ParentRoles { get; set; } = [];
    public List<AnalyticsServerPermissionDTO> AnalyticsServerPermissions { get; set; } = [];

    public RoleDTO(string name)
    {
        Name = name;
    }

    public SubjectLocalSecurity ToLocalSecurity()
    {
        return new SubjectLocalSecurity(PutWatermark, ForbidSnapshots, ForbidArchiveExport, ForbidReports, ForbidSettings);
    }
    public RoleDescription ToRoleDescription()
    {
        var identity = new RoleIdentity(new RoleId(Id), Name);
        // A null ProfileName becomes an empty string, and the second SubjectProperties argument is
        // always false here.
        var properties = new SubjectProperties(ProfileName ?? string.Empty, false, ToLocalSecurity());
        // Parent roles are reduced to id and name only; a null ParentRoles list gives an empty
        // array.
        var parentRoles = ParentRoles?.Select(p=>new RoleIdentity(new RoleId(p.Id), p.Name)).ToArray() ?? [];
        return new RoleDescription(identity, properties, parentRoles);
    }
}
