/*
 * Reads license info asynchronously as a ValueTask and can force a license check that reports
 * errors.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.System;

public interface ILicenseInformer
{
    ValueTask<LicenseInfo> GetLicenseInfoAsync(CancellationToken cancellationToken);

    void ForceLicenseChecking(IGuardantErrorReporter reporter);
}
