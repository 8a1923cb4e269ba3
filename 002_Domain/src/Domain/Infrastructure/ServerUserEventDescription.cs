namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// User event configured on a video server: its id and name
/// </summary>
public sealed record ServerUserEventDescription(int EventId, string Name);
