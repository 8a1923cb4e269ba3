namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Дни (по часам резервируемого сервера), в которые канал резервировался; ActualTime - время, на которое список актуален
/// </summary>
public sealed record DaysOfChannelHistory(uint ChannelIndex, IReadOnlyCollection<DateTime> Days, DateTime ActualTime);
