namespace TelreRex.Enterprise.Domain.Infrastructure;

/// <summary>
/// Output pin of a video server's camera: its index and name
/// </summary>
public sealed record CameraOutPinDescription(uint PinId, string Name);
