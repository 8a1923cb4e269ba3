using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Descriptions of video servers' components: output pins of cameras and user events
/// </summary>
public interface IVideoServersComponentsDescriptionsCache
{
    bool TryGetCameraOutPinsDescriptions(VideoServerId serverId, uint channelId,
        IServerPropertiesReaderReporter<VideoServerId> reporter,
        [NotNullWhen(true)] out IReadOnlyList<CameraOutPinDescription>? pins);

    /// <returns>The descriptions, or null on an error (reported)</returns>
    Task<IReadOnlyList<ServerUserEventDescription>?> TryGetUserEventsDescriptionsAsync(VideoServerId serverId,
        IServerPropertiesReaderReporter<VideoServerId> reporter, CancellationToken cancellationToken);
}
