/*
 * Serves as both the events-stream logger and the token-creation reporter, writing to one ILogger
 * and owning an optional scope that Dispose ends. Trace forwards a caller's template and
 * arguments; the three error methods build a single concatenated Error message.
 */
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.Servers.Connection;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal sealed class EventsStreamLogger: IEventsSourceLogger,
    ICreateTokenReporter
  {
    private readonly ILogger _logger;
    private readonly IDisposable? _logScope;

    public EventsStreamLogger(
      ILogger logger, 
      IDisposable? logScope = default)
    {
      _logger = logger;
      _logScope = logScope;
    }

    public void Dispose()
    {
      _logScope?.Dispose();
    }
    
    public void Trace(string msg, params object[] args)
    {
      // msg is a message template, and its placeholders bind to args by position.
      _logger.Log(LogLevel.Trace, msg, args);
    }

    public void UnknownStreamingError(Exception ex)
    {
      // Only the exception's Message is appended; the exception object itself is not given to the
      // logger.
      _logger.Log(LogLevel.Error, "Streaming error: " + ex.Message);
    }

    public void InvalidDataFormat(string message)
    {
      _logger.Log(LogLevel.Error, "Invalid data " + message);
    }

    public void CreateTokenError(Exception ex)
    {
      _logger.Log(LogLevel.Error, "Token creation failed: " + ex.Message);
    }
  }
}
