/*
 * These factories build MVC action results whose body is a list of error strings, mostly localized
 * through ILocalization, each paired with a fixed HTTP status. The exception is NotModified, which
 * returns a bare 304 with no body.
 */
using Microsoft.AspNetCore.Mvc;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal static class ErrorsFactory
{
    public static ActionResult ActionResult(IReadOnlyList<string> errors, int lastStatusCode)
    {
        var result = new ObjectResult(errors);
        // For an empty list the status code stays unset, so ObjectResult falls back to the
        // framework default of 200 with an empty array.
        if (errors.Count > 0)
            result.StatusCode = lastStatusCode;
        
        return result;
    }

    public static ActionResult BadRequestResult(string message)
    {
        // The single message is wrapped in a one-element list so the body has the same array shape
        // as multi-error responses.
        return new ObjectResult(new List<string>(1) { message })
        {
            StatusCode = 400
        };
    }
    
    public static ActionResult BadRequestResult(ILocalization localization)
    {
        return new ObjectResult(new List<string>(1) { localization.BadRequestError })
        {
            StatusCode = 400
        };
    }

    public static ActionResult NotModified(ILocalization localization)
    {
        return new StatusCodeResult(304);
    }

    public static ActionResult Unauthorized(ILocalization localization)
    {
        return new ObjectResult(new List<string>(1) {localization.UnauthorizedError})
        {
            StatusCode = 401
        };
    }

    public static ActionResult Forbidden(ILocalization localization)
    {
        return new ObjectResult(new List<string>(1) { localization.ForbiddenError })
        {
            StatusCode = 403
        };
    }

    /// <summary>
    /// Disconnected and missing servers both map to 404 and differ only in the message text.
    /// </summary>
    public static ActionResult ServerDisconnected(ILocalization localization)
    {
        return new NotFoundObjectResult(new List<string>(1) { localization.ServerDisconnected });
    }

    public static ActionResult ServerNotFound(ILocalization localization)
    {
        return new NotFoundObjectResult(new List<string>(1) { localization.ServerNotFound });
    }
}
