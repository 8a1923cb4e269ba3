/*
 * Persists a user account: the login, the password hash with its EncryptMethod, an optional
 * profile, a group, roles and local security flags. The To methods build domain identity, security
 * and description objects from these columns, and the other methods reuse ToUserIdentity and
 * ToLocalSecurity.
 */
using System;
using System.Collections.Generic;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Storage.Entities;

public class UserDTO
{
    public Guid Id { get; set; }
    public string Login { get; set; }
    public string PasswordHash { get; set; }
    public EncryptMethod EncryptMethod { get; set; }
    public string? ProfileName { get; set; } = null;
    public GroupDTO? Group { get; set; }
    
    public bool PutWatermark { get; set; }
    public bool ForbidSnapshots { get; set; }
    public bool ForbidArchiveExport { get; set; }
    public bool ForbidReports { get; set; }
    public bool ForbidSettings { get; set; }
    
    public List<RoleDTO> Roles { get; set; } = [];
    public UserDTO(string login, string passwordHash, EncryptMethod encryptMethod, string? profileName)
    {
        Login = login;
        PasswordHash = passwordHash;
        EncryptMethod = encryptMethod;
        ProfileName = profileName;
    }

    public UserLocalSecurity ToUserLocalSecurity() =>
        new(ToUserIdentity(), ToLocalSecurity());

    public SubjectLocalSecurity ToLocalSecurity() =>
        new(PutWatermark, ForbidSnapshots, ForbidArchiveExport, ForbidReports, ForbidSettings);

    /// <summary>
    /// The UserName gets an empty first part with Login as the second, and Id becomes the UserId.
    /// </summary>
    public UserIdentity ToUserIdentity() =>
        new(new UserId(Id), new UserName(string.Empty, Login));

    /// <summary>
    /// A null ProfileName maps to an empty string, and the flag passed to SubjectProperties is
    /// false, the same as in RoleDTO.ToRoleDescription.
    /// </summary>
    public UserDescription ToUserDescription() =>
        new(ToUserIdentity(), new SubjectProperties(ProfileName??string.Empty, false, ToLocalSecurity()));
}
