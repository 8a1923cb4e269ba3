/*
 * Hands out a ServiceReportersFactory for any category type, building a new one on each call over
 * the single injected ILoggerFactory.
 */
using Microsoft.Extensions.Logging;
using Af = TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Localization;

public sealed class ReportersFactoryFactory: Af.IReportersFactoryFactory
{
	public ReportersFactoryFactory(ILoggerFactory loggerFactory)
	{
		_loggerFactory = loggerFactory;
	}
	private ILoggerFactory _loggerFactory;

	/// <summary>
	/// Explicit implementation, so Create is reachable only through the interface.
	/// </summary>
	Af.IReportersFactory Af.IReportersFactoryFactory.Create<TCategory>()
	{
		return ServiceReportersFactory<TCategory>.Create(_loggerFactory);
	}
}
