// TEMP: stands for the start branch's StatusController.Convert until main has it; deleted at that merge.
namespace TelreRex.Enterprise.Api.General;

internal static class StatusController
{
	internal static SDK.API.StatusApi.LicenseInfo Convert(Domain.System.LicenseInfo info) => throw new NotImplementedException();
}
