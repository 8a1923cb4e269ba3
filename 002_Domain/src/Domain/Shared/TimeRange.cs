/*
 * Start and end times; an archive range converts to it implicitly by copying both.
 */
namespace TelreRex.Enterprise.Domain.Shared;

/// <summary>
/// Интервал времени
/// </summary>
public readonly record struct TimeRange(DateTime Start, DateTime End)
{
    public static implicit operator TimeRange(TelreRex.Archive.ArchiveRange range) => new(range.Start, range.End);
}
