/*
 * Records that a channel on one video server is replaced by a channel on a backup video server,
 * from OwnStartTime onward; OwnStartTime is a NodaTime LocalDateTime, which has no time zone.
 */
using System;
using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities;

public class ChannelReplacementDTO
{
    public Guid Id { get; set; }
    public string ReservedVideoServerInternalId { get; set; }
    /// <summary>
    /// Channel indices are unsigned, so a negative index cannot be stored.
    /// </summary>
    public uint ReservedChannelIndex { get; set; }
    public string BackupVideoServerInternalId { get; set; }
    public uint BackupChannelIndex { get; set; }
    public LocalDateTime OwnStartTime { get; set; }

    public ChannelReplacementDTO(
        string reservedVideoServerInternalId,
        uint reservedChannelIndex,
        string backupVideoServerInternalId,
        uint backupChannelIndex,
        LocalDateTime ownStartTime)
    {
        ReservedVideoServerInternalId = reservedVideoServerInternalId;
        ReservedChannelIndex = reservedChannelIndex;
        BackupVideoServerInternalId = backupVideoServerInternalId;
        BackupChannelIndex = backupChannelIndex;
        OwnStartTime = ownStartTime;
    }
}
