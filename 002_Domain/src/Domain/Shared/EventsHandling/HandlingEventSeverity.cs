namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

/// <summary>
/// Важность обрабатываемого события (хранится в БД по имени)
/// </summary>
public enum HandlingEventSeverity
{
    Low,
    Medium,
    High,
    Critical,
}
