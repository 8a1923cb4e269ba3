/*
 * Config group id that wraps a Guid, parsed from and printed as Guid text.
 */
namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

public readonly record struct ConfigGroupId(Guid InternalId)
{
    /// <summary>
    /// id is assigned even when parsing fails, so callers must check the returned bool.
    /// </summary>
    public static bool TryParse(string? value, IFormatProvider? provider, out ConfigGroupId id)
    {
        var parsed = Guid.TryParse(value, out var guid);
        id = new ConfigGroupId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();
}
