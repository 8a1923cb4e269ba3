/*
 * Derives a specific culture from the first language tag of the Accept-Language header.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal static class LocalizationHelper
{
    public static CultureInfo? DetectCultureOrNull(this HttpRequest request)
    {
        StringValues acceptLanguage = request.Headers.AcceptLanguage;
        var acceptLanguageString = acceptLanguage.FirstOrDefault();
        if (acceptLanguageString is not null)
        {
            try
            {
                // For "de-CH,de;q=0.9" the tag "de-CH" is used and quality weights are ignored.
                // Tags CreateSpecificCulture rejects throw, so the method returns null instead.
                return CultureInfo.CreateSpecificCulture(acceptLanguageString.Split(',')[0].Split(';')[0].Trim());
            }
            catch (Exception)
            {
                // ignored
            }
        }
        return null;
    }
}
