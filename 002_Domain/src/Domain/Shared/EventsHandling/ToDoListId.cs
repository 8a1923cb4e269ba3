/*
 * To-do list id that wraps a Guid, parsed from and printed as Guid text.
 */
namespace TelreRex.Enterprise.Domain.Shared.EventsHandling;

public readonly record struct ToDoListId(Guid InternalId)
{
    /// <summary>
    /// id is assigned even on failure; rely on the returned bool.
    /// </summary>
    public static bool TryParse(string? value, IFormatProvider? provider, out ToDoListId id)
    {
        var parsed = Guid.TryParse(value, out var guid);
        id = new ToDoListId(guid);
        return parsed;
    }

    public override string ToString() => InternalId.ToString();
}
