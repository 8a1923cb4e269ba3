using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Локальные ограничения пользователя или роли в клиенте
/// </summary>
public sealed record SubjectLocalSecurity(bool PutWatermark, bool ForbidSnapshots, bool ForbidArchiveExport, bool ForbidReports, bool ForbidSettings);

/// <summary>
/// Свойства пользователя или роли: профиль, вход через сервер предприятия, локальные ограничения
/// </summary>
public sealed record SubjectProperties(string? ProfileName, bool UseAuthServer, SubjectLocalSecurity LocalSecurity);

/// <summary>
/// Изменение локальных ограничений: null — без изменений
/// </summary>
public sealed record SubjectLocalSecurityUpdateRequest(bool? PutWatermark, bool? ForbidSnapshots, bool? ForbidArchiveExport, bool? ForbidReports,
    bool? ForbidSettings);

public sealed record SubjectPropertiesUpdateRequest(string? ProfileName, bool? UseAuthServer, SubjectLocalSecurityUpdateRequest? LocalSecurity);

public sealed record UserPropertiesUpdateRequest(UserName? Login, string? Password, SubjectPropertiesUpdateRequest? Properties);

public sealed record RolePropertiesUpdateRequest(string? RoleName, SubjectPropertiesUpdateRequest? Properties);

public sealed record UserLocalSecurity(UserIdentity Identity, SubjectLocalSecurity LocalSecurity);

public sealed record RoleLocalSecurity(RoleIdentity Identity, SubjectLocalSecurity LocalSecurity);
