/*
 * Role id that wraps a Guid, convertible to bytes and parsed from Guid text.
 */
namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Идентификатор роли
/// </summary>
public readonly record struct RoleId(Guid InternalId)
{
    /// <summary>
    /// Uses Guid.ToByteArray, whose first three fields are little-endian, so the byte order differs
    /// from the printed text.
    /// </summary>
    public byte[] ToByteArray() => InternalId.ToByteArray();

    public static bool TryParse(string? value, IFormatProvider? provider, out RoleId id)
    {
        var parsed = Guid.TryParse(value, out var guid);
        id = new RoleId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();
}
