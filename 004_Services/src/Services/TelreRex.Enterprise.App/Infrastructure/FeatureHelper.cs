/*
 * Evaluates a feature flag only when the feature manager lists that name among its defined
 * features; an undefined name yields false without being evaluated. AnyAsync stops at the first
 * name that matches and is enabled.
 */
using Microsoft.FeatureManagement;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.App.Infrastructure
{
	public static class FeatureHelper
	{
		public static ValueTask<bool> IsFeatureDefinedAndEnabled(this IFeatureManager featureManager, string featureName, CancellationToken cancellationToken)
		{
			IAsyncEnumerable<string> definedFeatures = featureManager.GetFeatureNamesAsync();

			return definedFeatures.AnyAsync((feature, cancel) => feature == featureName
				? new ValueTask<bool>(featureManager.IsEnabledAsync(featureName))
				: new ValueTask<bool>(false), cancellationToken);
		}
	}
}
