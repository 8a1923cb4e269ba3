/*
 * Persists the list of current channel replacements: WriteStateAsync stores a whole list,
 * ReadStateAsync returns one, and both report through a repository reporter.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Domain.ChannelsReserving;

/// <summary>
/// Хранилище текущих замен каналов
/// </summary>
public interface IChannelsReservingStateStorage
{
    Task<IReadOnlyList<ChannelReplacement>> ReadStateAsync(IRepositoryReporter reporter, CancellationToken cancellationToken);

    Task WriteStateAsync(IReadOnlyList<ChannelReplacement> state, IRepositoryReporter reporter,
        CancellationToken cancellationToken);
}
