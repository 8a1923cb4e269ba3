/*
 * Produces a reporters factory for the category given as type argument.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IReportersFactoryFactory
{
    IReportersFactory Create<TCategory>();
}
