/*
 * Adds the two name failures of group creation to repository reporting.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.EventsHandling;

public interface IAddConfigGroupReporter : IRepositoryReporter
{
    void InvalidName(string requestName);
    void TheSameNameAlreadyExist(string name);
}
