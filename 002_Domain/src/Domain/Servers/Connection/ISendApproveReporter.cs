/*
 * Disposable reporter for sending approve or refuse replies. The approve error's exception may be
 * omitted, since it defaults to null.
 */
using System;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

public interface ISendApproveReporter : IDisposable
{
    void SendApproveError(Exception exception = null);
    void SendRefuseError(Exception exception);
    void TraceSendApproveSuccess();
}
