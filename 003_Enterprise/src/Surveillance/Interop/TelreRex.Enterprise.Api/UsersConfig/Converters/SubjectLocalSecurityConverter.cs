/*
 * Copies a SubjectLocalSecurity's watermark flag and four Forbid flags into a new LocalSecurity.
 */
namespace TelreRex.Enterprise.Api.UsersConfig.Converters;

using Domain.UsersConfig;
using SDK.Models.LocalSecurityApi;

internal static class SubjectLocalSecurityConverter
{
    /// <summary>
    /// There is no null check here, so a null value throws when its first flag is read.
    /// </summary>
    internal static LocalSecurity Convert(this SubjectLocalSecurity value) =>
        new(value.PutWatermark, value.ForbidSnapshots,
            value.ForbidArchiveExport, value.ForbidReports,
            value.ForbidSettings);
}
