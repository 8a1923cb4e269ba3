/*
 * Base reporter for common failures. CallerMemberName fills NotImplemented's description with the
 * calling member's name when none is passed.
 */
using System;
using System.Runtime.CompilerServices;

namespace TelreRex.Enterprise.Domain.Reporters;

public interface ICommonReporter : IDisposable
{
    void OperationCanceled();
    void NotImplemented([CallerMemberName] string operationDescription = "");
    void UnknownError(Exception ex);
    void UnsupportedType(Type type);
    void UnsupportedEnumValue(object value);
}
