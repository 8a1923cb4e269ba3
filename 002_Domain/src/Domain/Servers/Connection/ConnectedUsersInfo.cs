using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Connection;

/// <summary>
/// Пользователи, подключенные к серверам: пользователи предприятия и локальные пользователи видеосерверов
/// </summary>
public sealed record ConnectedUsersInfo(IReadOnlyList<ApprovedUserInfo> EnterpriseUsers, IReadOnlyList<ServerLocalUserInfo> LocalUsers);

public sealed record ApprovedUserInfo(UserId UserId, IReadOnlyList<VideoServerId> VideoServers, IReadOnlyList<AnalyticsServerId> AnalyticsServers);

public sealed record ServerLocalUserInfo(string Name, IReadOnlyList<VideoServerId> VideoServers);
