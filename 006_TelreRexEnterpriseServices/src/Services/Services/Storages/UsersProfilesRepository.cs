/*
 * Finds which application profile applies to a user, and stores profiles as "<name>.profile" files
 * in the injected file storage. A user's own profile name takes precedence; otherwise the user's
 * roles are searched for one that carries a profile name. The file methods add or strip the
 * ".profile" extension and pass the reporter through, so failures show up only through it.
 */
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;

namespace TelreRex.Enterprise.Services.Storages;

public class UsersProfilesRepository : IUsersProfilesRepository
{
	private readonly IFilesStorage _filesStorage;

	private IUsersRepository UsersRepository { get; }
	private IRolesRepository RolesRepository { get; }

	public UsersProfilesRepository(IFilesStorage filesStorage,
								   IUsersRepository usersRepository, 
								   IRolesRepository rolesRepository)
	{
		_filesStorage = filesStorage;
		RolesRepository = rolesRepository;
		UsersRepository = usersRepository;
	}

	public async Task<string?> TryGetProfileNameForUser(UserId userId,
		ISearchAllRolesForUserReporter reporter,
		CancellationToken cancellationToken)
	{
		var userDesc = await UsersRepository.TryGetUserByIdAsync(userId, reporter, cancellationToken);

		// An unknown user gives null, the same result as a user with no profile anywhere.
		if (userDesc == null)
		{
			return null;
		}

		if (!string.IsNullOrEmpty(userDesc.Properties.ProfileName))
		{
			return userDesc.Properties.ProfileName;
		}

		// Reached only when the user has no profile name of its own. The search looks for a role
		// whose profile name is non-empty, and if it finds none, FoundedRole is null and so is the
		// result.
		var result = await RoleHelper.RolesBreadthFirstSearch(
			RolesRepository,
			userDesc.UserIdentity.Id,
			roleDesc => !string.IsNullOrEmpty(roleDesc.Properties.ProfileName),
			reporter,
			cancellationToken);

		return result.FoundedRole?.Properties.ProfileName;
	}

	private async Task<IReadOnlyList<string>> GetProfilesFromRolesAsync(UserId userId,
		ISearchAllRolesForUserReporter reporter,
		CancellationToken cancellationToken)
	{
		var result = new List<string>();
		var roles = await RoleHelper.TryGetAllRolesForUserAsync(RolesRepository, userId, reporter, cancellationToken);
		if (roles == null)
		{
			return result;
		}

		// Once cancellation is requested, no further roles are checked and the names gathered so
		// far are returned.
		foreach (var roleId in roles.TakeWhile(roleId => !cancellationToken.IsCancellationRequested))
		{
			var roleReporter = new RoleOperationReporterWrapper(roleId.Id, reporter);
			var role = await RolesRepository.TryGetRoleAsync(roleId.Id, roleReporter, cancellationToken);
			if (role != null && !string.IsNullOrEmpty(role.Properties.ProfileName))
			{
				result.Add(role.Properties.ProfileName);
			}
		}

		return result;
	}

	public async Task<IReadOnlyList<string>> GetProfilesNames(
		IFileOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		var fileNames = await _filesStorage.EnumerateFilesAsync("*.profile", reporter, cancellationToken);
		// Drops folder and extension, so "data/admin.profile" becomes "admin", the same name that
		// TryGetAppProfileBytes expects.
		var result = fileNames.Select(file => Path.GetFileNameWithoutExtension(file).ToString()).ToList();

		return result;
	}

	public Task<byte[]?> TryGetAppProfileBytes(string profileName,
		IFileOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		return _filesStorage.ReadAllBytesAsync(profileName + ".profile", reporter , cancellationToken);
	}

	public async Task<bool> SaveProfileAsync(string name,
		byte[] data,
		IFileOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		await _filesStorage.WriteAllBytesAsync(name + ".profile", data, reporter, cancellationToken);
		// Returns true whatever the storage did; a failed write shows up only through the
		// reporter.
		return true;
	}

	public async Task<bool> RemoveProfileAsync(string name,
		IFileOperationReporter reporter,
		CancellationToken cancellationToken)
	{
		await _filesStorage.RemoveAsync(name + ".profile", reporter, cancellationToken);
		return true;
	}
}
