/*
 * Maps a LocalSecurityUpdateRequest onto a SubjectLocalSecurityUpdateRequest, copying the
 * watermark flag and four Forbid flags.
 */
namespace TelreRex.Enterprise.Api.UsersConfig.Converters;

using SDK.Models.LocalSecurityApi;
using Domain.UsersConfig;

internal static class LocalSecurityConverter
{
    /// <summary>
    /// A null request yields null. The arguments are positional, so their order must match the
    /// target constructor's parameters.
    /// </summary>
    internal static SubjectLocalSecurityUpdateRequest? Convert(this LocalSecurityUpdateRequest? subjectLocalSecurity) =>
        subjectLocalSecurity is null
            ? null
            : new(subjectLocalSecurity.PutWatermark, subjectLocalSecurity.ForbidSnapshots,
                subjectLocalSecurity.ForbidArchiveExport, subjectLocalSecurity.ForbidReports,
                subjectLocalSecurity.ForbidSettings);
}
