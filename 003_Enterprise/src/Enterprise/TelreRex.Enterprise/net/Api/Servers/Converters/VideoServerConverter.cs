/*
 * Maps video server identities to API list entries, enriching each with a snapshot of currently
 * known server descriptions and with title and address caches. Each conversion looks up the
 * identity's id in the snapshot. When found, the snapshot address is used and the presence flag is
 * true; otherwise the address comes from the address cache. The identity's last known title is
 * preferred over the titles cache. Error text and licensed channel counts come from
 * caller-supplied try-pattern delegates, so the converter holds no state beyond what its
 * constructor receives.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using VideoServersApi = TelreRex.Enterprise.SDK.API.VideoServersApi;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.Api.Servers.Converters;

internal class VideoServerConverter
{
    /// <summary>
    /// Each conversion searches this list linearly, so converting n identities against m
    /// descriptions costs up to n×m comparisons.
    /// </summary>
    private readonly IReadOnlyList<ServerDescription<VideoServerId>> _serversSnapshot;
    
    private readonly ITitlesCache<VideoServerId> _titlesCache;
    private readonly IServerAddressesCache<VideoServerId> _addressesCache;
    
    public VideoServerConverter(
        IReadOnlyList<ServerDescription<VideoServerId>> serversSnapshot,
        ITitlesCache<VideoServerId> titlesCache,
        IServerAddressesCache<VideoServerId> addressesCache)
    {
        _serversSnapshot = serversSnapshot;
        
        _titlesCache = titlesCache;
        _addressesCache = addressesCache;
    }

    /// <summary>
    /// Returning true must supply a non-null message. False leaves the entry's error null.
    /// </summary>
    public delegate bool TryGetLastErrorHandler(VideoServerId id, [NotNullWhen(true)] out string? error);
    
    public VideoServersApi.ServersListEntry ToServersListEntry(
        ServerIdentity<VideoServerId> identity,
        TryGetLastErrorHandler tryGetLastError)
    {
        var snapshot = _serversSnapshot.FirstOrDefault(desc => desc.Id == identity.ServerId);

        return new VideoServersApi.ServersListEntry(
            identity.ServerId,
            snapshot?.Address ?? _addressesCache.TryGetAddress(identity.ServerId),
            identity.LastKnownTitle ?? _titlesCache.GetServerTitle(identity.ServerId),
            snapshot is not null,
            tryGetLastError(identity.ServerId, out var lastError) ? lastError : null);
    }

    /// <summary>
    /// A false return makes the entry's channel count null rather than zero.
    /// </summary>
    public delegate bool TryGetLicenseApprovedChannelsCountHandler(VideoServerId serverId, out uint licenseApprovedChannels);
    
    /// <summary>
    /// Runs synchronously and fills the same fields as ToServersListEntry, plus the
    /// license-approved channel count.
    /// </summary>
    public VideoServersApi.LicensedServersListEntry ToLicensedServersListEntryAsync(
        ServerIdentity<VideoServerId> identity,
        TryGetLastErrorHandler tryGetLastError,
        TryGetLicenseApprovedChannelsCountHandler tryGetLicenseApprovedChannelsCount)
    {
        var snapshot = _serversSnapshot.FirstOrDefault(desc => desc.Id == identity.ServerId);

        return new VideoServersApi.LicensedServersListEntry(
            identity.ServerId,
            snapshot?.Address ?? _addressesCache.TryGetAddress(identity.ServerId),
            identity.LastKnownTitle ?? _titlesCache.GetServerTitle(identity.ServerId),
            snapshot is not null,
            tryGetLastError(identity.ServerId, out var lastError) ? lastError : null,
            tryGetLicenseApprovedChannelsCount(identity.ServerId, out var licenseApprovedChannels) ? licenseApprovedChannels : null);
    }

    /// <summary>
    /// The configured flag comes from the caller, not the snapshot, and is passed before the
    /// presence flag, unlike in the other two entry types.
    /// </summary>
    public VideoServersListEntry ToVideoServersListEntry(VideoServerIdentity identity, bool isConfigured)
    {
        var snapshot = _serversSnapshot.FirstOrDefault(desc => desc.Id == identity.ServerId);
        return new VideoServersListEntry(
            identity.ServerId,
            snapshot?.Address ?? _addressesCache.TryGetAddress(identity.ServerId),
            identity.LastKnownTitle ?? _titlesCache.GetServerTitle(identity.ServerId),
            isConfigured,
            snapshot is not null);
    }
}
