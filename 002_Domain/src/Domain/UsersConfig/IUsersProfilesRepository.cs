/*
 * Contract for client application profiles: it lists, reads, saves and removes named profiles as
 * raw bytes, and finds the profile a user gets. According to the type's summary, that is the
 * user's own profile or the profile of the first role that has one. Its reporter therefore also
 * covers role lookups.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Профили клиентского приложения: файлы профилей и профиль пользователя (свой или первой роли с профилем)
/// </summary>
public interface IUsersProfilesRepository
{
    Task<string?> TryGetProfileNameForUser(UserId userId, ISearchAllRolesForUserReporter reporter, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> GetProfilesNames(IFileOperationReporter reporter, CancellationToken cancellationToken);

    Task<byte[]?> TryGetAppProfileBytes(string profileName, IFileOperationReporter reporter, CancellationToken cancellationToken);

    Task<bool> SaveProfileAsync(string name, byte[] data, IFileOperationReporter reporter, CancellationToken cancellationToken);

    Task<bool> RemoveProfileAsync(string name, IFileOperationReporter reporter, CancellationToken cancellationToken);
}
