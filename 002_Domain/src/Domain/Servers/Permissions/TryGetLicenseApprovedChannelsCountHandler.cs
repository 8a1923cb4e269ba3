using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Permissions;

/// <summary>
/// Gets how many channels of a video server the licence allows (IConnectedVideoServersWatcher.TryGetLicenseApprovedChannelsCount)
/// </summary>
public delegate bool TryGetLicenseApprovedChannelsCountHandler(VideoServerId serverId, out uint licenseApprovedChannels);
