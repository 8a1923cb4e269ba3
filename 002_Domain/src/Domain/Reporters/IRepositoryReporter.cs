/*
 * Common reporter plus callbacks for a closed connection, missing access rights and broken
 * database integrity.
 */
using System;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface IRepositoryReporter : ICommonReporter
{
    void ConnectionClosed(Exception ex);
    void InsufficientAccessRights(Exception ex);
    void DatabaseIntegrityViolated(string message);
}
