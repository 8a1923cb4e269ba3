/*
 * Builds a LicenseInfo snapshot from cached values on the shared license service instance, a
 * feature flag and the number of channels the connected video servers need. No value is re-read
 * from the license source here. ForceLicenseChecking triggers a refresh of the licensed maximum on
 * that instance and reports any errors to the given reporter.
 */
using Microsoft.FeatureManagement;
using TelreRex.Enterprise.App.Infrastructure;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.App.Services
{
	public class LicenseInfoBuilder : ILicenseInformer
	{
		readonly IFeatureManager _featureManager;
		readonly IConnectedVideoServersWatcher _connectedVideoServersWatcher;

		public LicenseInfoBuilder(IFeatureManager featureManager, IConnectedVideoServersWatcher connectedVideoServersWatcher)
		{
			_featureManager = featureManager;
			_connectedVideoServersWatcher = connectedVideoServersWatcher;
		}

		public async ValueTask<LicenseInfo> GetLicenseInfoAsync(CancellationToken cancellationToken)
		{
			var guardantService = Guardant.GuardantService.Instance;

			var channelsLicenseCount = guardantService.AuthLicensesCachedValue;
			// Reserved channels are reported only when the ChannelsReserving feature is both
			// defined and enabled; otherwise null is passed, so the value is absent rather than
			// zero.
			var isChannelReservingEnabled = await _featureManager.IsFeatureDefinedAndEnabled("ChannelsReserving", cancellationToken);
			uint? channelsReserved = isChannelReservingEnabled
				? guardantService.ChannelReservingLicensesCachedValue
				: null;

			var neededChannels = _connectedVideoServersWatcher.GetNecessaryLicenseCount();
			var saveActions = guardantService.UserActionsLoggingCachedValue;
			var eventConfirmation = guardantService.EventConfirmationCachedValue;

			var isDemo = guardantService.IsDemo;

			// Errors are deduplicated, so a message recorded several times appears once. ToList
			// takes a new list of the errors present at this moment.
			var licenseInformation = new LicenseInfo(isDemo, channelsLicenseCount, neededChannels, channelsReserved, saveActions, eventConfirmation, guardantService.Errors.Distinct().ToList());
			return licenseInformation;
		}

		public void ForceLicenseChecking(IGuardantErrorReporter reporter)
		{
			Guardant.GuardantService.Instance.UpdateLicenseMaxNum(reporter);
		}
	}
}
