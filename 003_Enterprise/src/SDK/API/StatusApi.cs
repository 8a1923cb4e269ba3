namespace TelreRex.Enterprise.SDK.API.StatusApi;

/// <summary>
/// The licence applied and the errors met while checking it.
/// </summary>
public sealed record LicenseInfo(bool IsDemo, uint MaxChannelsCount, uint UsedChannelsCount, uint? MaxReservedChannelsCount,
    bool UserActionsLogging, bool EventsHandling, IReadOnlyList<string> Errors);
