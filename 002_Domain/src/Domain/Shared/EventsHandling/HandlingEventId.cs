/*
 * Handling event id that wraps a Guid, with Guid-text parsing and printing.
 */
namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

public readonly record struct HandlingEventId(Guid InternalId)
{
    /// <summary>
    /// The out value is set whether or not parsing succeeds; only the bool tells which.
    /// </summary>
    public static bool TryParse(string? value, IFormatProvider? provider, out HandlingEventId id)
    {
        var parsed = Guid.TryParse(value, out var guid);
        id = new HandlingEventId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();
}
