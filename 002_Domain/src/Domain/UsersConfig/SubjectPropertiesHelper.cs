namespace TelreRex.Enterprise.Domain.UsersConfig;

public static class SubjectPropertiesHelper
{
    /// <summary>
    /// Локальные ограничения с примененными изменениями (null — без изменений)
    /// </summary>
    public static SubjectLocalSecurity With(SubjectLocalSecurity security, SubjectLocalSecurityUpdateRequest request) => new(
        request.PutWatermark ?? security.PutWatermark,
        request.ForbidSnapshots ?? security.ForbidSnapshots,
        request.ForbidArchiveExport ?? security.ForbidArchiveExport,
        request.ForbidReports ?? security.ForbidReports,
        request.ForbidSettings ?? security.ForbidSettings);

    /// <summary>
    /// Локальные ограничения двух субъектов вместе: ограничено то, что ограничено хотя бы одним
    /// </summary>
    public static SubjectLocalSecurity Compose(SubjectLocalSecurity security, SubjectLocalSecurity other) => new(
        security.PutWatermark || other.PutWatermark,
        security.ForbidSnapshots || other.ForbidSnapshots,
        security.ForbidArchiveExport || other.ForbidArchiveExport,
        security.ForbidReports || other.ForbidReports,
        security.ForbidSettings || other.ForbidSettings);

    /// <summary>
    /// Свойства с примененными изменениями (null — без изменений)
    /// </summary>
    public static SubjectProperties With(SubjectProperties properties, SubjectPropertiesUpdateRequest? request) => new(
        request?.ProfileName ?? properties.ProfileName,
        request?.UseAuthServer ?? properties.UseAuthServer,
        request?.LocalSecurity == null ? properties.LocalSecurity : With(properties.LocalSecurity, request.LocalSecurity));
}
