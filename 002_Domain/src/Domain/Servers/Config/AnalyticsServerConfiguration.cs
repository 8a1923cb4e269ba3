/*
 * Defines the records for analytics servers: the full configuration including the password, an
 * identity without the password, and a repository contract. That contract adds address updates to
 * the generic server configuration repository.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Config;

/// <summary>
/// Конфигурация сервера аналитики: адрес и пароль, с которыми к нему подключается сервер предприятия
/// </summary>
public sealed record AnalyticsServerConfiguration(AnalyticsServerId ServerId, ServerAddress Address, string Password, string? LastKnownTitle)
    : IServerConfiguration<AnalyticsServerId>;

/// <summary>
/// Leaves out Password; ServerId and LastKnownTitle go to the base identity, and Address stays
/// here.
/// </summary>
public sealed record AnalyticsServerIdentity(AnalyticsServerId ServerId, ServerAddress Address, string? LastKnownTitle)
    : ServerIdentity<AnalyticsServerId>(ServerId, LastKnownTitle);

public interface IAnalyticsServersConfigurationRepository
    : IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>
{
    Task<bool> TryUpdateUriAsync(AnalyticsServerId serverId, ServerAddress newServerAddress, IServerConfigurationReporter reporter,
        CancellationToken cancellationToken);
}
