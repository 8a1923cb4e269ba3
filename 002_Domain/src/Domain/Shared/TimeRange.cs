namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Интервал времени
/// </summary>
public readonly record struct TimeRange(DateTime Start, DateTime End);
