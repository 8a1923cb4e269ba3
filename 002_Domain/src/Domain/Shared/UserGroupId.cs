/*
 * User group id that wraps a Guid, convertible to bytes and parsed from Guid text.
 */
namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Идентификатор группы пользователей
/// </summary>
public readonly record struct UserGroupId(Guid InternalId)
{
    /// <summary>
    /// Guid.ToByteArray stores the first three fields little-endian, so the byte order differs from
    /// the text form.
    /// </summary>
    public byte[] ToByteArray() => InternalId.ToByteArray();

    /// <summary>
    /// The out value is set even on failure; check the bool.
    /// </summary>
    public static bool TryParse(string? value, IFormatProvider? provider, out UserGroupId id)
    {
        var parsed = Guid.TryParse(value, out var guid);
        id = new UserGroupId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();
}
