namespace TelreRex.Enterprise.Domain.Reporters;

/// <summary>
/// IWebApiReportersFactory, whose loggers take T as their category
/// </summary>
public interface ITypedWebApiReportersFactory<T> : IWebApiReportersFactory
{
}
