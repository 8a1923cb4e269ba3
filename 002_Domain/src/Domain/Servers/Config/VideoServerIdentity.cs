/*
 * Video server identity that passes only its id and last known title to the base record.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public sealed record VideoServerIdentity(VideoServerId ServerId, string? LastKnownTitle)
    : ServerIdentity<VideoServerId>(ServerId, LastKnownTitle);
