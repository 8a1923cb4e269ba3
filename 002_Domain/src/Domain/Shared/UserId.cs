/*
 * User id that wraps a Guid, with byte conversion, Guid-text parsing and a conversion from the
 * messaging user id.
 */
namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Идентификатор пользователя
/// </summary>
public readonly record struct UserId(Guid InternalId)
{
    /// <summary>
    /// Same byte order as Guid.ToByteArray, not the printed order.
    /// </summary>
    public byte[] ToByteArray() => InternalId.ToByteArray();

    public static bool TryParse(string? value, IFormatProvider? provider, out UserId id)
    {
        var parsed = Guid.TryParse(value, out var guid);
        id = new UserId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();

    /// <summary>
    /// The implicit conversion wraps the messaging UserGuid's Value, so such ids can be passed
    /// wherever a UserId is expected.
    /// </summary>
    public static implicit operator UserId(TelreRex.Messaging.UserGuid id) => new(id.Value);
}
