namespace TelreRex.Enterprise.Domain.System;

/// <summary>
/// Сведения о лицензии
/// </summary>
public sealed record LicenseInfo(bool IsDemo, uint MaxChannelsCount, uint UsedChannelsCount, uint? MaxReservedChannelsCount,
    bool UserActionsLogging, bool EventsHandling, IReadOnlyList<string> Errors);
