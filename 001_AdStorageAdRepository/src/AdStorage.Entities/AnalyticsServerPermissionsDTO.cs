using TelreRex.Enterprise.Domain.Shared;

namespace AdStorage.Entities;

/// <summary>
/// Права на сервер аналитики, как они хранятся в AD
/// </summary>
public sealed record AnalyticsServerPermissionsDTO(AnalyticsServerId Id, AnalyticsServerPermissions Permissions) : IServerPermissionsDTO;
