/*
 * Adds a Guardant error text to repository reporting.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IGuardantErrorReporter : IRepositoryReporter
{
    void GuardantError(string error);
}
