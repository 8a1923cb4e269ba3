/*
 * Adds decoding cases: data of demo or key mode found, or an unrecognised method code.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IGuardantDecodeErrorReporter : IGuardantErrorReporter
{
    void DemoModeDataDetected();
    void KeyModeDataDetected();
    void UnknownEncodeMethod(int methodCode);
}
