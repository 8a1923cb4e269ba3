namespace TelreRex.Enterprise.SDK.Models.LocalSecurityApi;

/// <summary>
/// Local security of a user or a role.
/// </summary>
public sealed record LocalSecurity(bool PutWatermark, bool ForbidSnapshots, bool ForbidArchiveExport, bool ForbidReports,
    bool ForbidSettings);

/// <summary>
/// Change of local security: null leaves a value as it is.
/// </summary>
public sealed record LocalSecurityUpdateRequest(bool? PutWatermark, bool? ForbidSnapshots, bool? ForbidArchiveExport,
    bool? ForbidReports, bool? ForbidSettings);
