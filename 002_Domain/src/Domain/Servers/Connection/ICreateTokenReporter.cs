/*
 * Disposable reporter with one callback for an exception raised while creating a token.
 */
using System;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface ICreateTokenReporter : IDisposable
{
    void CreateTokenError(Exception ex);
}
