/*
 * Extends the token-creation reporter with trace, streaming-error and data-format callbacks for an
 * event source.
 */
namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface IEventsSourceLogger : ICreateTokenReporter
{
    void Trace(string msg, params object[] args);
    void UnknownStreamingError(Exception ex);
    void InvalidDataFormat(string message);
}
