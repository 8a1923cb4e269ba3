/*
 * Records one past reservation: which channel of a reserved video server was covered by which
 * channel of a backup video server, with the start and end of each side and OwnStartTime, all as
 * NodaTime LocalDateTime values. It carries the same server and channel fields as
 * ChannelReplacementDTO, plus the two time ranges.
 */
using System;
using NodaTime;

namespace TelreRex.Enterprise.Storage.Entities;

public class ReservationHistoryDTO
{
    public Guid Id { get; set; }

    public string ReservedVideoServerInternalId { get; set; }
    public uint ReservedChannelIndex { get; set; }
    public LocalDateTime ReservedChannelDateTimeStart { get; set; }
    public LocalDateTime ReservedChannelDateTimeEnd { get; set; }

    public string BackupVideoServerInternalId { get; set; }
    public uint BackupChannelIndex { get; set; }
    public LocalDateTime BackupChannelDateTimeStart { get; set; }
    public LocalDateTime BackupChannelDateTimeEnd { get; set; }

    public LocalDateTime OwnStartTime { get; set; }

    /// <summary>
    /// Sets every column but Id. The reserved and backup arguments come in matching groups of
    /// server id, channel index, start and end, so swapping the two groups would still compile but
    /// would store the sides reversed.
    /// </summary>
    public ReservationHistoryDTO(
        string reservedVideoServerInternalId,
        uint reservedChannelIndex,
        LocalDateTime reservedChannelDateTimeStart,
        LocalDateTime reservedChannelDateTimeEnd,
        string backupVideoServerInternalId,
        uint backupChannelIndex,
        LocalDateTime backupChannelDateTimeStart,
        LocalDateTime backupChannelDateTimeEnd,
        LocalDateTime ownStartTime)
    {
        ReservedVideoServerInternalId = reservedVideoServerInternalId;
        ReservedChannelIndex = reservedChannelIndex;
        ReservedChannelDateTimeStart = reservedChannelDateTimeStart;
        ReservedChannelDateTimeEnd = reservedChannelDateTimeEnd;
        BackupVideoServerInternalId = backupVideoServerInternalId;
        BackupChannelIndex = backupChannelIndex;
        BackupChannelDateTimeStart = backupChannelDateTimeStart;
        BackupChannelDateTimeEnd = backupChannelDateTimeEnd;
        OwnStartTime = ownStartTime;
    }
}
