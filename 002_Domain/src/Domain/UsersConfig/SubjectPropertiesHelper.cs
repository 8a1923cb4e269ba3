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
    /// Local security restrictions of both (a restriction of either holds)
    /// </summary>
    public static SubjectLocalSecurity Compose(SubjectLocalSecurity first, SubjectLocalSecurity second) => new(
        first.PutWatermark || second.PutWatermark,
        first.ForbidSnapshots || second.ForbidSnapshots,
        first.ForbidArchiveExport || second.ForbidArchiveExport,
        first.ForbidReports || second.ForbidReports,
        first.ForbidSettings || second.ForbidSettings);

    /// <summary>
    /// Свойства с примененными изменениями (null — без изменений)
    /// </summary>
    public static SubjectProperties With(SubjectProperties properties, SubjectPropertiesUpdateRequest? request) => new(
        request?.ProfileName ?? properties.ProfileName,
        request?.UseAuthServer ?? properties.UseAuthServer,
        request?.LocalSecurity == null ? properties.LocalSecurity : With(properties.LocalSecurity, request.LocalSecurity));
}
