/*
 * Opens a logging scope carrying the request method, path, user name, remote endpoint and trace
 * identifier, so entries logged inside it can be tied to the web request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Commons;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal static class LoggerHelper
{
    /// <summary>
    /// This shared no-op disposable is returned when there is no context or the logger yields no
    /// scope, so callers can dispose the result unconditionally.
    /// </summary>
    private static readonly IDisposable Stub = new DisposableToken<int>(0, _ => { });

    public static IDisposable BeginWebRequestScope(this ILogger logger, HttpContext? httpContext)
    {
        return httpContext is {} context
            ? logger.BeginScope(new Dictionary<string, object>
            {
                ["RequestMethod"] = context.Request.Method,
                ["RequestPath"] = context.Request.Path,
                ["User"] = context.User.Identity?.Name ?? string.Empty,
                ["UserAddress"] = $"{context.Connection.RemoteIpAddress}:{context.Connection.RemotePort}",
                ["TraceIdentifier"] = context.TraceIdentifier,
            }) ?? Stub
            : Stub;
    }
}
