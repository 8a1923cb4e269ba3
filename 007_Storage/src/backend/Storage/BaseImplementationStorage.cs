/*
 * Persists the program's domain data through an Entity Framework Core context on PostgreSQL,
 * obtained from GetContext. It covers video and analytics server configurations, users and roles,
 * channels-reserving configuration, state and launch history, user action logs, and
 * events-handling to-do lists and events. Each interface method opens its own context and disposes
 * it before returning. Outcomes go to a reporter callback object, and the bool result only says
 * whether the requested outcome was reached. Most methods send unexpected exceptions to
 * reporter.FailureOccured, while writes that expect particular database errors go through
 * SaveChangesAnd. Server title updates raise VideoServerUpdated or AnalyticsServerUpdated after
 * the change is committed.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Converter;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.ChannelsReserving;
using TelreRex.Enterprise.Storage.Entities.ChannelsReserving.Config;
using TelreRex.Enterprise.Storage.Entities.ChannelsReserving.State;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;
using TelreRex.Enterprise.Storage.Entities.UserActions;
using TelreRex.Enterprise.Storage.Entities.Users;
using TelreRex.Enterprise.Storage.Triggers;
using Npgsql;
using DomainAnalyticsServerIdentity =
    TelreRex.Enterprise.Domain.Servers.Config.AnalyticsServerIdentity;
using DomainVideoServerIdentity =
    TelreRex.Enterprise.Domain.Servers.Config.VideoServerIdentity;
using DomainCreateAnalyticsServerConfigurationModel =
    TelreRex.Enterprise.Domain.Servers.Config.CreateAnalyticsServerConfigurationModel;
using DomainCreateVideoServerConfigurationModel =
    TelreRex.Enterprise.Domain.Servers.Config.CreateVideoServerConfigurationModel;

namespace TelreRex.Enterprise.Storage;

using System.Linq.Expressions;
using System.Runtime.CompilerServices;

public abstract partial class BaseImplementationStorage :
	    IStorage,
	    IVideoServersConfigurationRepository, 
	    IAnalyticsServersConfigurationRepository,
	    IUsersRepository,
	    IRolesRepository,
	    IChannelsReservingConfigStorage,
	    IChannelsReservingStateStorage,
	    IChannelsReservingHistoryStorage,
	    IUserActionsRepository,
	    IUserActionsWriter,
	    IEventsHandlingConfigStorage,
	    IEventsHandlingHistoryStorage,
	    IEventsHandlingHistoryWriter
{
    /// <summary>
    /// Saves pending changes on the given context and runs action only if the save succeeded.
    /// Exceptions the predicate accepts turn into a false result, and any other exception is
    /// rethrown. For example, with a predicate matching a DbUpdateException wrapping a
    /// PostgresException, a rejected insert returns false and the success callback is never called.
    /// A network timeout is not matched, so it propagates to the caller's own catch block. The
    /// caller stays responsible for disposing the context.
    /// </summary>
    protected virtual async Task<bool> SaveChangesAnd(
        Func<Exception, bool> expectedExceptionHandle,
        DBContext context, 
        Action action, 
        CancellationToken cancellationToken)
    {
        // Only the save sits inside the try, so an exception thrown by action is never passed to
        // the predicate and always reaches the caller.
        try
        {
            await context.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // A true from the predicate marks the exception as an expected database outcome. The
            // caller then sees false with no success callback and no FailureOccured call from
            // here.
            if (expectedExceptionHandle(ex))
                return false;
            
            // A bare throw keeps the original stack trace for the outer handlers that report
            // failures.
            throw;
        }

        // Running action after the save means success callbacks only ever describe data that is
        // already stored.
        action();
        return true;
    }
    
	#region Servers (Domain/Servers/Config)

    /// <summary>
    /// Raised by the title-update methods after the new title has been saved and the context
    /// disposed. Handlers receive the server id and two configurations built from the saved record.
    /// </summary>
    public event IVideoServersConfigurationRepository.ConfigurationSuccessfulUpdatedEventHandler? VideoServerUpdated;
    public event IAnalyticsServersConfigurationRepository.ConfigurationSuccessfulUpdatedEventHandler? AnalyticsServerUpdated;
    
    #region Read

    // Analytics ================

    async Task<bool> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, DomainAnalyticsServerIdentity>
        .GetAllConfigurationsAsync(
            ICollectConfigurationReporter<AnalyticsServerConfiguration> reporter, 
            CancellationToken cancellationToken)
    {
        // No try/catch here, so query or conversion exceptions reach the caller instead of the
        // reporter.
        await using var context = GetContext();
        
        // The Select is deferred: rows are read and converted one by one as the foreach below
        // enumerates them synchronously.
        var configurations = context.AnalyticsServerConfigurations.Select(r => r.ToDomain());
        // Stops reading at the first item the reporter declines, and reports that stop as false. A
        // later item can therefore never be collected after a refusal.
        foreach (var configuration in configurations)
            if (!reporter.TryCollect(configuration))
                return false;

        return true;
    }

    async Task<bool> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, DomainAnalyticsServerIdentity>
        .GetConfigurationAsync(
            AnalyticsServerId serverId, 
            IGetConfigurationReporter<AnalyticsServerConfiguration> reporter, 
            CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        // InternalId is stored as a string column, so the id's InternalId is turned into a string
        // to match it.
        var record = await context.AnalyticsServerConfigurations
            .FirstOrDefaultAsync(r => r.InternalId == serverId.InternalId.ToString(), cancellationToken);
        
        // A missing row yields ServerNotFound and false. ConfigurationReceived is not called in
        // that case.
        if (record is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        // When the stored record cannot be turned into a domain configuration, the method returns
        // false without calling ConfigurationReceived.
        if (!TryConvert(serverId, record, reporter, out var configuration))
            return false;

        reporter.ConfigurationReceived(configuration);
        return true;
    }

    async Task<bool> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, DomainAnalyticsServerIdentity>
        .UpdateLastKnowConfigurationTitleAsync(
            AnalyticsServerId serverId, 
            string title, 
            IServerConfigurationReporter reporter, 
            CancellationToken cancellationToken)
    {
        AnalyticsServerConfigurationDTO? record;

        // The explicit using block disposes the context before the update event is raised, so
        // handlers run after the save has finished and the context is released.
        await using (var context = GetContext())
        {
            record = await context.AnalyticsServerConfigurations
                .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

            if (record is null)
            {
                reporter.ServerNotFound();
                return false;
            }

            // When the title is unchanged, nothing is saved and no event is raised, yet the call
            // still counts as success.
            if (record.LastKnowTitle == title)
                return true;

            record.LastKnowTitle = title;
            await context.SaveChangesAsync(cancellationToken);
        }
            
        // The event fires only if the saved record converts. A conversion failure still leaves the
        // saved title in place and still returns true.
        if (TryConvert(serverId, record, reporter, out var newConfiguration))
            AnalyticsServerUpdated?.Invoke(serverId, newConfiguration, newConfiguration with{LastKnownTitle = title});
        
        return true;
    }

    // Video ================

    async Task<bool> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, DomainVideoServerIdentity>
        .GetAllConfigurationsAsync(
            ICollectConfigurationReporter<VideoServerConfiguration> reporter, 
            CancellationToken cancellationToken)
    {
        // The whole read, including context creation, is wrapped so that any exception becomes a
        // FailureOccured call and a false result.
        try
        {
            await using var context = GetContext();
            
            // Rows are streamed asynchronously one by one instead of being loaded into a list
            // first.
            var configurations = context.ServerConfigurations.AsAsyncEnumerable();
            await foreach (var record in configurations)
            {    
                // The identity passed to TryConvert is derived from the row itself. The first
                // record that fails to convert ends the enumeration with false.
                if (!TryConvert(record.ToVideoIdentity(), record, reporter, out var configuration))
                    return false;

                // The result of TryCollect is not checked, so every convertible row is offered to
                // the reporter.
                reporter.TryCollect(configuration);
            }
        }
        catch (Exception e)
        {
            // The single exception is wrapped in a one-element array because FailureOccured takes
            // a sequence of exceptions.
            reporter.FailureOccured(new[] {e});
            return false;
        }
        
        return true;
    }

    async Task<bool> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, DomainVideoServerIdentity>
        .HasAnyConfigurationAsync(IHasAnyConfigurationReporter reporter, CancellationToken cancellationToken)
    {
        try
        {
            await using var context = GetContext();
        
            // Any() runs the existence query synchronously. Exactly one of the two reporter
            // callbacks fires, and the method returns true in both cases.
            var hasAny = context.ServerConfigurations.Any();
            if (hasAny)
                reporter.ConfigurationsExist();
            else
                reporter.ConfigurationsDoNotExist();
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new []{e});
            return false;
        }
        
        return true;
    }

    async Task<bool> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, DomainVideoServerIdentity>
        .GetConfigurationAsync(
            VideoServerId serverId, 
            IGetConfigurationReporter<VideoServerConfiguration> reporter, 
            CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        // Matches on serverId.ToString() against the string InternalId column. No try/catch here,
        // so database exceptions propagate to the caller.
        var record = await context.ServerConfigurations
                         .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

        if (record is null)
        {
            reporter.ServerNotFound();
            return false;
        }

        if (!TryConvert(serverId, record, reporter, out var configuration))
            return false;

        reporter.ConfigurationReceived(configuration);
        return true;
    }

    async Task<bool> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, DomainVideoServerIdentity>
        .UpdateLastKnowConfigurationTitleAsync(
            VideoServerId serverId, 
            string title, 
            IServerConfigurationReporter reporter, 
            CancellationToken cancellationToken)
    {        
        ServerConfigurationDTO? record;

        // Follows the same flow as the analytics title update: load the row, compare, save,
        // dispose, then raise the event.
        await using (var context = GetContext())
        {
            record = await context.ServerConfigurations
                .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

            if (record is null)
            {
                reporter.ServerNotFound();
                return false;
            }

            if (record.LastKnowTitle == title)
                return true;

            record.LastKnowTitle = title;
            await context.SaveChangesAsync(cancellationToken);
        }

        // This TryConvert call takes the record first and the id second. A successful conversion
        // raises VideoServerUpdated with the saved title.
        if (TryConvert(record, serverId, reporter, out var newConfiguration))
            VideoServerUpdated?.Invoke(serverId, newConfiguration, newConfiguration with{LastKnownTitle = title});
        
        return true;
    }
    #endregion
    
    #region WriteOperations

    async Task<bool> IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, DomainAnalyticsServerIdentity>
        .CreateConfigurationAsync(
            DomainCreateAnalyticsServerConfigurationModel model, 
            IServerConfigurationReporter reporter, 
            CancellationToken cancellation)
    {
        try
        {
            // Nothing is reported on success, and the generated id of the new record is not
            // returned. Callers only learn that the insert succeeded.
            await using var context = GetContext();

            string? encryptedPassword = default;
            string? passwordIV = default;
            // A null password leaves both EncryptedPassword and PasswordIV null. Otherwise Encrypt
            // yields the ciphertext plus the IV it used, and both are stored as strings so the
            // password can be decrypted later.
            if (model.Password is not null)
            {
                encryptedPassword = model.Password.Encrypt(out var iv).Value.ToString();
                passwordIV = iv.ToString();
            }

            // The DTO maps the create model field by field, with the title stored in
            // LastKnowTitle. The key is left unset for the database to assign.
            var record = new AnalyticsServerConfigurationDTO
            {
                LastKnowTitle = model.LastKnownTitle,
                Address = model.Address,
                Port = model.Port,
                Login = model.Login,
                EncryptedPassword = encryptedPassword,
                PasswordIV = passwordIV,
                IntervalOfTakingSpriteInSeconds = model.IntervalOfTakingSpriteInSeconds,
                AllowedFPS = model.AllowedFPS,
                AllowedGPU = model.AllowedGPU,
                AllowedMemory = model.AllowedMemory,
                IdleMemoryLimitInMegabytes = model.IdleMemoryLimitInMegabytes
            };
            
            // AddAsync only stages the record. The row is written by SaveChangesAsync, and any
            // failure there, such as a constraint violation, goes to FailureOccured.
            await context.AnalyticsServerConfigurations.AddAsync(record, cancellation);
            await context.SaveChangesAsync(cancellation);
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new []{e});
            return false;
        }
        
        return true;
    }

    async Task<bool> IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, DomainVideoServerIdentity>
        .CreateConfigurationAsync(
            DomainCreateVideoServerConfigurationModel model, 
            IServerConfigurationReporter reporter, 
            CancellationToken cancellation)
    {
        try
        {
            // Mirrors the analytics create, but also copies the video-server capacity and
            // capability fields into the new row.
            await using var context = GetContext();
            
            string? encryptedPassword = default;
            string? passwordIV = default;
            // Uses the same encryption rule as the analytics create: the ciphertext and IV are
            // stored together, or both stay null when no password is given.
            if (model.Password is not null)
            {
                encryptedPassword = model.Password.Encrypt(out var iv).Value.ToString();
                passwordIV = iv.ToString();
            }
            
            // The model property SupportedResolutionAndBitrates maps to
            // SupportedResolutionsAndBitrates on the DTO.
            var record = new ServerConfigurationDTO()
            {
                LastKnowTitle = model.LastKnownTitle,
                Address = model.Address,
                Port = model.Port,
                Login = model.Login,
                EncryptedPassword = encryptedPassword, 
                PasswordIV = passwordIV,
                ControlPort = model.ControlPort,
                Type = model.Type,
                SupportedResolutionsAndBitrates = model.SupportedResolutionAndBitrates,
                SupportedCodecs = model.SupportedCodecs,
                SupportedFormats = model.SupportedFormats,
                MaxVideosChannels = model.MaxVideosChannels,
                MaxSimultaneousArchiveChannels = model.MaxSimultaneousArchiveChannels,
                MaxSimultaneousLiveChannels = model.MaxSimultaneousLiveChannels,
                MaxSimultaneousAudioChannels = model.MaxSimultaneousAudioChannels,
                MaxSimultaneousUserSessions = model.MaxSimultaneousUserSessions,
                MaxSimultaneousArchiveRequests = model.MaxSimultaneousArchiveRequests,
                IdleMemoryLimitInMegabytes = model.IdleMemoryLimitInMegabytes,
            };
            
            // Staging and saving happen inside the try, so a rejected insert is reported through
            // FailureOccured instead of being thrown.
            await context.ServerConfigurations.AddAsync(record, cancellation);
            await context.SaveChangesAsync(cancellation);
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new []{e});
            return false;
        }

        return true;
    }
	#endregion
	
	#endregion
	
	#region Users and Roles (Domain/UsersConfig)
	#region Read Operations

	/// <summary>
	/// Resolves the user first, then that user's role, and checks whether the role's authorities
	/// include every requested flag.
	/// </summary>
	async Task<bool> IUsersRepository.CheckPermissionAsync(
			UserId userId, PermissionFlags2 authorities, IGetPermissionsReporter reporter,
			CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var contextUser = await context.Users.FirstOrDefaultAsync(u => u.Id == userId.InternalId, cancellationToken);

			if (contextUser is null)
			{
				reporter.UserNotFound();
				return false;
			}
		
			// The role is looked up by the RoleId stored on the user row, so it takes two queries
			// on the same context.
			var contextRole = await context.Roles.FirstOrDefaultAsync(r => r.Id == contextUser.RoleId, cancellationToken);

			// HasFlag is true only when all requested bits are set. For example, role bits 0b0110
			// with request 0b0010 gives HasPermissions, while request 0b0011 gives
			// HasNotPermissions. An empty request, with value 0, always passes.
			if (contextRole!.Authorities.HasFlag(authorities))
				reporter.HasPermissions();
			else
				reporter.HasNotPermissions();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
    }

	/// <summary>
	/// Same check as the user overload, but it starts directly from a role id and reports
	/// RoleNotFound when that role is absent.
	/// </summary>
	async Task<bool> IUsersRepository.CheckPermissionAsync(RoleId roleId, PermissionFlags2 authorities, IGetPermissionsReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var contextRole = await context.Roles.FirstOrDefaultAsync(r => r.Id == roleId.InternalId, cancellationToken);

			if (contextRole is null)
			{
				reporter.RoleNotFound();
				return false;
			}

			// A permission denial is still a successful lookup, so both branches lead to a true
			// result.
			if (contextRole.Authorities.HasFlag(authorities))
				reporter.HasPermissions();
			else
				reporter.HasNotPermissions();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// Reports UserExists or UserNotFound. The bool is true only when the user exists, so it can be
	/// used directly as an existence test.
	/// </summary>
	async Task<bool> IUsersRepository.CheckForExistenceAsync(UserId userId, ICheckUserReporter userReporter, CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var user = await context.Users.FirstOrDefaultAsync(u => u.Id == userId.InternalId, cancellationToken);

			if (user is null)
			{
				userReporter.UserNotFound();
				return false;
			}
		
			userReporter.UserExists();
		}
		catch (Exception ex)
		{
			userReporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}


	/// <summary>
	/// Finds the first user whose Login equals the given string exactly as the database compares
	/// it, and reports that user's id.
	/// </summary>
	async Task<bool> IUsersRepository.GetIdAsync(string login, IGetUserIdReporter reporter, CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var user = await context.Users.FirstOrDefaultAsync(u => u.Login == login, cancellationToken);
		
			if (user is null)
			{
				reporter.UserNotFound();
				return false;
			}
		
			reporter.UserFound(new UserId(user.Id));
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}


	/// <summary>
	/// Hands back the stored encrypted password and its IV without decrypting them. Verifying the
	/// password is left to the caller.
	/// </summary>
	async Task<bool> IUsersRepository.GetPasswordInformationAsync(
			string login, IGetUserPasswordInformationReporter<EncryptedValue<string>, IV> reporter,
			CancellationToken cancellationToken)
	{
        try
		{
			await using var context = GetContext();
			var user = await context.Users.FirstOrDefaultAsync(u => u.Login == login, cancellationToken);

			if (user is null)
			{
				reporter.UserNotFound();
				return false;
			}
		
			// Both values come from the same row, so the IV always matches the ciphertext it was
			// used for.
			reporter.PasswordInformationFound(user.EncryptedPassword, user.PasswordIV);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
    }

	/// <summary>
	/// Reads the RoleId column of the user found by login and wraps it in a RoleId. The role row
	/// itself is not loaded or checked.
	/// </summary>
	async Task<bool> IUsersRepository.GetUserRoleIdAsync(string login, IGetUserRoleIdReporter reporter, CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var user = await context.Users.FirstOrDefaultAsync(u => u.Login == login, cancellationToken);

			if (user is null)
			{
				reporter.UserNotFound();
				return false;
			}

			reporter.RoleFound(new RoleId(user.RoleId));
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// Same as the login overload, but matches on the numeric user id.
	/// </summary>
	async Task<bool> IUsersRepository.GetUserRoleIdAsync(UserId userId, IGetUserRoleIdReporter reporter, CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var user = await context.Users.FirstOrDefaultAsync(u => u.Id == userId.InternalId, cancellationToken);

			if (user is null)
			{
				reporter.UserNotFound();
				return false;
			}

			reporter.RoleFound(new RoleId(user.RoleId));
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}


	/// <summary>
	/// Maps every user row to a domain User, carrying the encrypted password and IV as stored.
	/// </summary>
	async Task<bool> IUsersRepository.GetAllUsersAsync(IQueryCollectUserReporter<EncryptedValue<string>, IV> reporter, CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var contextUsers = context.Users;
		
			// The DbSet is enumerated synchronously inside this async method, so rows are read as
			// the loop advances.
			foreach (var contextUser in contextUsers)
			{
				var user = new User(
					new UserId(contextUser.Id),
					new RoleId(contextUser.RoleId),
					contextUser.Login,
					contextUser.EncryptedPassword, 
					contextUser.PasswordIV);
			
				// When the reporter declines a user, enumeration stops but the method still
				// returns true. A deliberate stop is not treated as a failure here.
				if (!reporter.TryCollect(user))
					return true;
			}
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// Maps each role row to a domain Role with its title and authority flags. It stops early, with
	/// true, when the reporter declines.
	/// </summary>
	async Task<bool> IRolesRepository.GetAllRolesAsync(IQueryCollectRoleReporter reporter, CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var contextRoles = context.Roles;
		
			foreach (var contextRole in contextRoles)
			{
				var role = new Role(
					new RoleId(contextRole.Id),
					contextRole.Title,
					contextRole.Authorities
				);
			
				if (!reporter.TryCollect(role))
					return true;
			}
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	async Task<bool> IUsersRepository.GetTotalUsersCountAsync(IGetUsersCountReporter reporter, 
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			// Counts with a synchronous query. The total includes every user row, with no
			// filtering.
			var usersCount = context.Users.Count();
			
			reporter.UsersCountFound(usersCount);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// Here pageNumber is zero-based: pageNumber 2 with pageSize 10 skips 20 rows and returns rows
	/// 21 to 30. Compare GetManyByFilterAsync, where page numbers start at 1.
	/// </summary>
	async Task<bool> IUsersRepository.GetPaginatedUsersWithRoleInfoAsync(
		int pageNumber, 
		int pageSize, 
		IQueryCollectPaginatedUserReporter<EncryptedValue<string>, IV> reporter, 
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			// No OrderBy is applied, so which users land on a page depends on the order in which
			// the database returns rows.
			var contextUsers = context.Users.Skip(pageNumber * pageSize).Take(pageSize);

			foreach (var contextUser in contextUsers)
			{
				var user = new User(
					new UserId(contextUser.Id),
					new RoleId(contextUser.RoleId),
					contextUser.Login,
					contextUser.EncryptedPassword, 
					contextUser.PasswordIV);
			
				if (!reporter.TryCollect(user))
					return true;  
			}
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	#endregion
	
	#region Write Operations
	
	/// <summary>
	/// Stores a user whose password arrives already encrypted with its IV. The id of the new row is
	/// reported after the insert.
	/// </summary>
	async Task<bool> IUsersRepository.CreateUserAsync(
			CreateUserModel<EncryptedValue<string>, IV> model, 
			IGetCreatedUserIdReporter reporter,
			CancellationToken cancellationToken)
	{
		try
		{
			// Building the DTO before creating the context keeps it outside the context lifetime.
			// Only RoleId is set, and no Role navigation is attached.
			var contextUser = new UserDto
			{
				RoleId = model.RoleId.InternalId,
				Login = model.Login,
				EncryptedPassword = model.EncryptedPassword,
				PasswordIV = model.PasswordIV,
			};

			await using var context = GetContext();
			await context.Users.AddAsync(contextUser, cancellationToken);
			await context.SaveChangesAsync(cancellationToken);

			// The Id is read after SaveChangesAsync, which is when EF Core fills in
			// store-generated keys. Reading it earlier would give the default value.
			reporter.UserCreated(new UserId(contextUser.Id));
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// Like CreateUserAsync, this reports the id only after the save has assigned it.
	/// </summary>
	async Task<bool> IRolesRepository.CreateRoleAsync(CreateRoleModel model, IGetCreatedRoleIdReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			var contextRole = new RoleDto
			{
				Title = model.Title,
				Authorities = model.Authorities,
			};

			await using var context = GetContext();
			await context.Roles.AddAsync(contextRole, cancellationToken);
			await context.SaveChangesAsync(cancellationToken);

			reporter.RoleCreated(new RoleId(contextRole.Id));
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}
	
	/// <summary>
	/// Both the user and the target role must exist, and each missing one has its own reporter
	/// callback. The user is checked first, so when both are missing only UserNotFound fires.
	/// </summary>
	async Task<bool> IUsersRepository.UpdateUserRoleAsync(UserId userId, RoleId roleId, 
		IUpdateUserRoleIdReporter reporter, 
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var user = await context.Users.FirstOrDefaultAsync(u => u.Id == userId.InternalId, cancellationToken);

			if (user is null)
			{
				reporter.UserNotFound();
				return false;
			}

			// Checking the role before assigning means the update never points a user at a
			// nonexistent role id.
			var role = await context.Roles.FirstOrDefaultAsync(r => r.Id == roleId.InternalId, cancellationToken);

			if (role is null)
			{
				reporter.RoleNotFound();
				return false;
			}
		
			// Setting both the foreign key and the navigation keeps them consistent within the
			// tracked graph before saving.
			user.RoleId = roleId.InternalId;
			user.Role = role;
			
			await context.SaveChangesAsync(cancellationToken);

			reporter.UserRoleUpdated();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// Replaces the ciphertext and IV together so a stored password is never paired with a
	/// different IV.
	/// </summary>
	async Task<bool> IUsersRepository.UpdateUserPasswordAsync(UserId userId,
		EncryptedValue<string> encryptedPassword, 
		IV iv, 
		IUpdateUserEncryptedPassword reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var user = await context.Users.FirstOrDefaultAsync(u => u.Id == userId.InternalId, cancellationToken);

			if (user is null)
			{
				reporter.UserNotFound();
				return false;
			}
		
			user.EncryptedPassword = encryptedPassword;
			user.PasswordIV = iv;
			
			await context.SaveChangesAsync(cancellationToken);

			reporter.EncryptedPasswordUpdated();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}
	
	/// <summary>
	/// The new flags replace the old set entirely rather than being merged. To add one permission,
	/// the caller must pass the existing flags plus the new one.
	/// </summary>
	async Task<bool> IRolesRepository.UpdateRoleAuthoritiesAsync(RoleId roleId, PermissionFlags2 newAuthorities, IUpdateRoleAuthoritiesReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var role = await context.Roles.FirstOrDefaultAsync(r => r.Id == roleId.InternalId, cancellationToken);

			if (role is null)
			{
				reporter.RoleNotFound();
				return false;
			}
		
			role.Authorities = newAuthorities;
			await context.SaveChangesAsync(cancellationToken);
			
			reporter.AuthoritiesUpdated();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// The title is written even when it equals the current one, and TitleUpdated still fires.
	/// </summary>
	async Task<bool> IRolesRepository.UpdateRoleTitleAsync(RoleId roleId, string newTitle, IUpdateRoleTitleReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var role = await context.Roles.FirstOrDefaultAsync(r => r.Id == roleId.InternalId, cancellationToken);

			if (role is null)
			{
				reporter.RoleNotFound();
				return false;
			}
		
			role.Title = newTitle;
			await context.SaveChangesAsync(cancellationToken);
			
			reporter.TitleUpdated();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}
	#endregion
	
	#endregion

	#region ChannelsReserving (Domain/ChannelsReserving)

	#region Config
	
	#region Read Operations

	/// <summary>
	/// The channels-reserving configuration is read as the row whose DotNetIndexer is 1. This
	/// overload only reports whether that row exists.
	/// </summary>
	async Task<bool> IChannelsReservingConfigStorage
			.GetConfigurationAsync(
				ICheckWasConfigurationCreatedReporter reporter, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			// AnyAsync checks existence without loading the row.
			var isExists = await context.ChannelsReservingConfiguration
							   .AnyAsync(v => v.DotNetIndexer == 1, cancellationToken);

			if (isExists)
				reporter.ConfigurationWasCreated();
			else
				reporter.ConfigurationWasntCreated();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// Loads the DotNetIndexer 1 row and converts it to the domain configuration.
	/// </summary>
	async Task<bool> IChannelsReservingConfigStorage
			.GetConfigurationAsync(
				IGetChannelsReservingConfigurationReporter reporter, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			// SingleOrDefaultAsync throws when more than one row matches, and that exception ends
			// up in FailureOccured. A missing row is reported as ConfigurationNotMade.
			var configuration = await context.ChannelsReservingConfiguration
									.SingleOrDefaultAsync(v => v.DotNetIndexer == 1, cancellationToken);
		
			if (configuration is null)
			{
				reporter.ConfigurationNotMade();
				return false;
			}
			
			reporter.ConfigurationReceived(configuration.ToDomain());
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// Returns one page of per-channel default configurations, offered to the reporter one at a
	/// time.
	/// </summary>
	async Task<bool> IChannelsReservingConfigStorage
			.GetVideoChannelReservingDefaultConfigurations(
				int skipCount, 
				int takeCount, 
				ICollectVideoChannelReservingDefaultConfigurationsReporter reporter, 
				CancellationToken cancellationToken)
	{
		try
		{
			// Negative bounds throw inside the try, so they are reported through FailureOccured
			// and give false rather than reaching the caller.
			if (takeCount < 0)
				throw new StorageException("TakeCount can not be less then 0");

			if (skipCount < 0)
				throw new StorageException("SkipCount can not be less then 0");
			
			await using var context = GetContext();
			
			// No OrderBy is applied, so skip 10 with take 5 yields whichever five rows follow the
			// first ten in the database's return order.
			var dtoes = context.VideoChannelReservingConfiguration.Skip(skipCount).Take(takeCount).AsAsyncEnumerable();

			// The first item the reporter declines ends the read with false.
			await foreach (var dto in dtoes)
				if (!reporter.TryCollect(dto.ToDomain()))
					return false;
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// Same as the paged overload but streams every row. The collecting reporter's type differs
	/// from the paged version.
	/// </summary>
	async Task<bool> IChannelsReservingConfigStorage
			.GetVideoChannelReservingDefaultConfigurations(
				IGetChannelsReservingConfigurationReporter reporter, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var dtoes = context.VideoChannelReservingConfiguration.AsAsyncEnumerable();

			await foreach (var dto in dtoes)
				if (!reporter.TryCollect(dto.ToDomain()))
					return false;
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		return true;
	}

	#endregion

	#region Write Operations

	/// <summary>
	/// Updates the single DotNetIndexer 1 configuration row with the fields the model provides.
	/// </summary>
	async Task<bool> IChannelsReservingConfigStorage
			.UpdateConfigurationAsync(
				IUpdateChannelsReservingConfigurationReporter reporter, 
				UpdateChannelsReservingConfigurationModel model, CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var dto = await context.ChannelsReservingConfiguration
						  .SingleOrDefaultAsync(v => v.DotNetIndexer == 1, cancellationToken);
			
			// A null model field means the value is left alone. With a null field and nothing
			// changed, the save writes nothing, yet ConfigurationWasUpdated is still called. If
			// the row is missing while a value is given, the dereference throws and lands in
			// FailureOccured.
			if (model.MaxAttemptsToRunVideoServer is not null)
				dto!.MaxAttemptsToRunVideoServer = model.MaxAttemptsToRunVideoServer.Value;
			
			// Any DbUpdateException wrapping a PostgresException makes the result false without a
			// success or failure callback. Other exceptions reach the catch below.
			return await SaveChangesAnd(
				exception => exception is DbUpdateException {InnerException: PostgresException},
				context,
				() => reporter.ConfigurationWasUpdated(), 
				cancellationToken);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}
	

	/// <summary>
	/// Applies the same partial update to each per-channel configuration row within the requested
	/// page.
	/// </summary>
	async Task<bool> IChannelsReservingConfigStorage
			.UpdateConfigurationAsync(
				int skipCount, 
				int takeCount, 
				IUpdateChannelsReservingConfigurationReporter reporter, 
				UpdateVideoChannelReservingDefaultConfigurationModel model,
				CancellationToken cancellationToken)
	{
		try
		{
			if (takeCount < 0)
				throw new StorageException("TakeCount can not be less then 0");

			if (skipCount < 0)
				throw new StorageException("SkipCount can not be less then 0");
			
			await using var context = GetContext();
			
			// The query is tracked, so changes made to each streamed entity are picked up by the
			// save that follows.
			var dtoes = 
				context.VideoChannelReservingConfiguration.Skip(skipCount).Take(takeCount).AsAsyncEnumerable();

			await foreach (var dto in dtoes)
			{
				// Every nullable model field is optional, and only the non-null ones overwrite the
				// column. One model therefore updates any subset of fields on all rows in the
				// page.
				if (model.MaxAttemptsToRunVideoServer is not null)
					dto.MaxAttemptsToRunVideoServer = model.MaxAttemptsToRunVideoServer.Value;
				if (model.IntervalBetweenChangeCountOfArchiveStreaming is not null)
					dto.IntervalBetweenChangeCountOfArchiveStreaming = model.IntervalBetweenChangeCountOfArchiveStreaming.Value;
				if (model.IntervalBetweenChangeCountOfLiveStreaming is not null)
					dto.IntervalBetweenChangeCountOfLiveStreaming = model.IntervalBetweenChangeCountOfLiveStreaming.Value;
				if (model.FpsThreshold is not null)
					dto.FpsThreshold = model.FpsThreshold.Value;
				if (model.BitratePerSecondThresholdInPercentage is not null)
					dto.BitratePerSecondThresholdInPercentage = model.BitratePerSecondThresholdInPercentage.Value;
				if (model.IgnoreSnowingPictureInSeconds is not null)
					dto.IgnoreSnowingPictureInSeconds = model.IgnoreSnowingPictureInSeconds.Value;
			}
			
			// Built from the page bounds before saving and handed to the success callback. It is
			// not thrown here.
			var command = VideoChannelNotFoundException.Create(skipCount, takeCount);
			
			// The success callback, which receives the command built from the page bounds, runs
			// only if the save is not rejected.
			return await SaveChangesAnd(
				exception => exception is DbUpdateException {InnerException: PostgresException},
				context,
				() => reporter.VideoChannelConfigurationWasUpdated(command), 
				cancellationToken);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}

	/// <summary>
	/// Applies the partial update to every configuration row. The success callback takes no
	/// arguments here.
	/// </summary>
	async Task<bool> IChannelsReservingConfigStorage
			.UpdateConfigurationAsync(
				IUpdateChannelsReservingConfigurationReporter reporter, 
				UpdateVideoChannelReservingDefaultConfigurationModel model, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var dtoes = context.VideoChannelReservingConfiguration.AsAsyncEnumerable();

			// Each tracked entity is modified in place. None are written until SaveChangesAnd runs
			// after the loop.
			await foreach (var dto in dtoes)
			{
				if (model.MaxAttemptsToRunVideoServer is not null)
					dto.MaxAttemptsToRunVideoServer = model.MaxAttemptsToRunVideoServer.Value;
				if (model.IntervalBetweenChangeCountOfArchiveStreaming is not null)
					dto.IntervalBetweenChangeCountOfArchiveStreaming = model.IntervalBetweenChangeCountOfArchiveStreaming.Value;
				if (model.IntervalBetweenChangeCountOfLiveStreaming is not null)
					dto.IntervalBetweenChangeCountOfLiveStreaming = model.IntervalBetweenChangeCountOfLiveStreaming.Value;
				if (model.FpsThreshold is not null)
					dto.FpsThreshold = model.FpsThreshold.Value;
				if (model.BitratePerSecondThresholdInPercentage is not null)
					dto.BitratePerSecondThresholdInPercentage = model.BitratePerSecondThresholdInPercentage.Value;
				if (model.IgnoreSnowingPictureInSeconds is not null)
					dto.IgnoreSnowingPictureInSeconds = model.IgnoreSnowingPictureInSeconds.Value;
			}
			
			// An empty table gives a save with no changes, which still counts as success and calls
			// VideoChannelConfigurationWasUpdated.
			return await SaveChangesAnd(
				exception => exception is DbUpdateException {InnerException: PostgresException},
				context,
				() => reporter.VideoChannelConfigurationWasUpdated(), 
				cancellationToken);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}


	#endregion

	#endregion
	
	#region State
	
	#region Read Operations

	/// <summary>
	/// Reports whether the single channels-reserving state row, with DotNetIndexer 1, has been
	/// created.
	/// </summary>
	async Task<bool> IChannelsReservingStateStorage
			.GetConfigurationAsync(
				ICheckWasStateCreatedReporter reporter, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var isExists = await context.ChannelsReservingState
							   .AnyAsync(v => v.DotNetIndexer == 1, cancellationToken);

			if (isExists)
				reporter.StateWasCreated();
			else
				reporter.StateWasntCreated();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		return true;
	}

	/// <summary>
	/// Reads that single state row. A missing row gives StateNotMade and false, and duplicate rows
	/// throw into FailureOccured.
	/// </summary>
	async Task<bool> IChannelsReservingStateStorage
			.GetStateAsync(
				IGetChannelsReservingStateReporter reporter, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var state = await context
							.ChannelsReservingState
							.SingleOrDefaultAsync(v => v.DotNetIndexer == 1, cancellationToken);
		
			if (state is null)
			{
				reporter.StateNotMade();
				return false;
			}
			
			reporter.StateReceived(state.ToDomain());
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// Streams one page of per-channel states, passing each row's Id alongside its domain form so
	/// the reporter can tell channels apart.
	/// </summary>
	async Task<bool> IChannelsReservingStateStorage
			.GetVideoChannelReservingStates(
				int skipCount, 
				int takeCount, 
				ICollectVideoChannelReservingConfigurationReporter reporter,
				CancellationToken cancellationToken)
	{
		try
		{
			// Bounds are checked before any context is opened, so invalid input does not touch the
			// database.
			if (takeCount < 0)
				throw new StorageException("TakeCount can not be less then 0");

			if (skipCount < 0)
				throw new StorageException("SkipCount can not be less then 0");


			await using var context = GetContext();
			
			var dtoes = context.VideoChannelReservingStates.Skip(skipCount).Take(takeCount).AsAsyncEnumerable();

			await foreach (var dto in dtoes)
				if (!reporter.TryCollect(dto.Id, dto.ToDomain()))
					return false;
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// Unpaged variant that streams all per-channel states.
	/// </summary>
	async Task<bool> IChannelsReservingStateStorage
			.GetVideoChannelReservingStates(
				ICollectVideoChannelReservingConfigurationReporter reporter, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var dtoes = context.VideoChannelReservingStates.AsAsyncEnumerable();

			await foreach (var dto in dtoes)
				if (!reporter.TryCollect(dto.Id, dto.ToDomain()))
					return false;
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	#endregion

	#region Write Operations

	/// <summary>
	/// Overwrites the last-launch record on the single state row unconditionally.
	/// </summary>
	async Task<bool> IChannelsReservingStateStorage
			.UpdateStateAsync(
				IUpdateChannelsReservingStateReporter reporter, 
				UpdateChannelsReservingStateModel model, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var dto = await context.ChannelsReservingState
						  .SingleOrDefaultAsync(v => v.DotNetIndexer == 1, cancellationToken);
			
			// The null-forgiving dereference throws when the row is missing, and the catch turns
			// that into FailureOccured.
			dto!.RecordOfTheLastTimeChannelsReservingLogicWasLaunched = 
				model.RecordOfTheLastTimeChannelsReservingLogicWasLaunched;
			
			return await SaveChangesAnd(
				exception => exception is DbUpdateException {InnerException: PostgresException},
				context,
				() => reporter.ChannelsReservingStateWasUpdated(), 
				cancellationToken);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}


	/// <summary>
	/// Per-channel state fields use a WantToModify flag instead of null checks, so a value such as
	/// null or zero can be written on purpose.
	/// </summary>
	async Task<bool> IChannelsReservingStateStorage
			.UpdateStateAsync(
				int skipCount, 
				int takeCount, 
				IUpdateChannelsReservingStateReporter reporter, 
				UpdateVideoChannelReservingStateModel model,
				CancellationToken cancellationToken)
	{
		try
		{
			if (takeCount < 0)
				throw new StorageException("TakeCount can not be less then 0");

			if (skipCount < 0)
				throw new StorageException("SkipCount can not be less then 0");
			
			await using var context = GetContext();
			
			var dtoes = context.VideoChannelReservingStates.Skip(skipCount).Take(takeCount).AsAsyncEnumerable();

			await foreach (var dto in dtoes)
			{
				// Only fields flagged WantToModify.Yes are copied. For example, flagging only
				// NumberOfArchivesNotLoading with value 0 resets that counter on every row in the
				// page and leaves the other columns untouched.
				if (model.NextTimeToRunVideoServer.WantToModify == WantToModify.Yes)
					dto.NextTimeToRunVideoServer = 
						model.NextTimeToRunVideoServer.Value;
				if (model.NumberOfArchiveStreamingChangesLeft.WantToModify == WantToModify.Yes)
					dto.NumberOfArchiveStreamingChangesLeft = 
						model.NumberOfArchiveStreamingChangesLeft.Value;
				if (model.NumberOfLiveStreamingChangesLeft.WantToModify == WantToModify.Yes)
					dto.NumberOfLiveStreamingChangesLeft = 
						model.NumberOfLiveStreamingChangesLeft.Value;
				if (model.NumberOfAttemptsToRunVideoServer.WantToModify == WantToModify.Yes)
					dto.NumberOfAttemptsToRunVideoServer = 
						model.NumberOfAttemptsToRunVideoServer.Value;
				if (model.NumberOfTimesVideoChannelWasRebooted.WantToModify == WantToModify.Yes)
					dto.NumberOfTimesVideoChannelWasRebooted = 
						model.NumberOfTimesVideoChannelWasRebooted.Value;
				if (model.NumberOfTimesVideoServerIssuesHaveBeenIgnored.WantToModify == WantToModify.Yes)
					dto.NumberOfTimesVideoServerIssuesHaveBeenIgnored = 
						model.NumberOfTimesVideoServerIssuesHaveBeenIgnored.Value;
				if (model.NumberOfArchivesNotLoading.WantToModify == WantToModify.Yes)
					dto.NumberOfArchivesNotLoading = 
						model.NumberOfArchivesNotLoading.Value;
				if (model.NumberOfSuccessfulIgnoresOfSnowingPicture.WantToModify == WantToModify.Yes)
					dto.NumberOfSuccessfulIgnoresOfSnowingPicture = 
						model.NumberOfSuccessfulIgnoresOfSnowingPicture.Value;
			}
			
			// The command built from the page bounds is passed to VideoChannelStateWasUpdated once
			// the save succeeds.
			var command = VideoChannelNotFoundException.Create(skipCount, takeCount);
			
			
			return await SaveChangesAnd(
				exception => exception is DbUpdateException {InnerException: PostgresException},
				context,
				() => reporter.VideoChannelStateWasUpdated(command), 
				cancellationToken);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}

	/// <summary>
	/// Unpaged variant: applies the flagged field changes to every per-channel state row.
	/// </summary>
	async Task<bool> IChannelsReservingStateStorage
			.UpdateStateAsync(
				IUpdateChannelsReservingStateReporter reporter, 
				UpdateVideoChannelReservingStateModel model, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var dtoes = context.VideoChannelReservingStates.AsAsyncEnumerable();

			
			// Matches the paged overload, but uses the is pattern for the same WantToModify.Yes
			// comparison.
			await foreach (var dto in dtoes)
			{
				if (model.NextTimeToRunVideoServer.WantToModify is WantToModify.Yes)
					dto.NextTimeToRunVideoServer = 
						model.NextTimeToRunVideoServer.Value;
				if (model.NumberOfArchiveStreamingChangesLeft.WantToModify is WantToModify.Yes)
					dto.NumberOfArchiveStreamingChangesLeft = 
						model.NumberOfArchiveStreamingChangesLeft.Value;
				if (model.NumberOfLiveStreamingChangesLeft.WantToModify is WantToModify.Yes)
					dto.NumberOfLiveStreamingChangesLeft = 
						model.NumberOfLiveStreamingChangesLeft.Value;
				if (model.NumberOfAttemptsToRunVideoServer.WantToModify is WantToModify.Yes)
					dto.NumberOfAttemptsToRunVideoServer = 
						model.NumberOfAttemptsToRunVideoServer.Value;
				if (model.NumberOfTimesVideoChannelWasRebooted.WantToModify is WantToModify.Yes)
					dto.NumberOfTimesVideoChannelWasRebooted = 
						model.NumberOfTimesVideoChannelWasRebooted.Value;
				if (model.NumberOfTimesVideoServerIssuesHaveBeenIgnored.WantToModify is WantToModify.Yes)
					dto.NumberOfTimesVideoServerIssuesHaveBeenIgnored = 
						model.NumberOfTimesVideoServerIssuesHaveBeenIgnored.Value;
				if (model.NumberOfArchivesNotLoading.WantToModify is WantToModify.Yes)
					dto.NumberOfArchivesNotLoading = 
						model.NumberOfArchivesNotLoading.Value;
				if (model.NumberOfSuccessfulIgnoresOfSnowingPicture.WantToModify is WantToModify.Yes)
					dto.NumberOfSuccessfulIgnoresOfSnowingPicture = 
						model.NumberOfSuccessfulIgnoresOfSnowingPicture.Value;
			}
			return await SaveChangesAnd(
				exception => exception is DbUpdateException {InnerException: PostgresException},
				context,
				() => reporter.VideoChannelStateWasUpdated(), 
				cancellationToken);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}

	#endregion
	
	#endregion
	
	#region HistoryStorage
	
	#region Read Operations

	/// <summary>
	/// Checks whether any launch-history row exists for the given channel index. No data is
	/// returned.
	/// </summary>
	async Task<bool> IChannelsReservingHistoryStorage
			.GetVideoChannelLaunchesInformationAsync(
				int videoChannelIndex, 
				ICheckVideoChannelLaunchInformationReporter reporter, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			// The int argument is compared directly with the row's VideoChannelIndex.
			var isExists = await context.VideoChannelLaunchesInformation
							   .AnyAsync(v => v.VideoChannelIndex == videoChannelIndex, cancellationToken);

			if (isExists)
				reporter.VideoChannelHistoryWasCreated();
			else
				reporter.VideoChannelHistoryWasntCreated();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// Streams one page of launch-history rows, keyed for the reporter by the channel index value.
	/// </summary>
	async Task<bool> IChannelsReservingHistoryStorage
			.GetVideoChannelLaunchesInformationAsync(
				int skipCount, 
				int takeCount, 
				ICollectVideoChannelLaunchesInformationReporter reporter,
				CancellationToken cancellationToken)
	{
		try
		{
			if (takeCount < 0)
				throw new StorageException("TakeCount can not be less then 0");

			if (skipCount < 0)
				throw new StorageException("SkipCount can not be less then 0");
			
			
			await using var context = GetContext();
			
			var dtoes = context.VideoChannelLaunchesInformation.Skip(skipCount).Take(takeCount).AsAsyncEnumerable();
			
			// A declined item stops the stream with false.
			await foreach (var dto in dtoes)
				if (!reporter.TryCollect(dto.VideoChannelIndex.Value, dto.ToDomain()))
					return false;
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	/// <summary>
	/// Unpaged variant of the launch-history read.
	/// </summary>
	async Task<bool> IChannelsReservingHistoryStorage
			.GetVideoChannelLaunchesInformationAsync(
				ICollectVideoChannelLaunchesInformationReporter reporter, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var dtoes = context.VideoChannelLaunchesInformation.AsAsyncEnumerable();

			
			await foreach (var dto in dtoes)
				if (!reporter.TryCollect(dto.VideoChannelIndex.Value, dto.ToDomain()))
					return false;
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
		
		return true;
	}

	#endregion

	#region Write Operations

	/// <summary>
	/// Inserts an empty launch-history row for a channel. The counters and times keep their
	/// defaults until UpdateLaunchesInformationAsync sets them.
	/// </summary>
	async Task<bool> IChannelsReservingHistoryStorage
			.CreateVideoChannelLaunchesInformationAsync(
				ICreateVideoChannelLaunches2Reporter reporter, 
				VideoChannelIndex videoChannelIndex,
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			
			// Only the channel index is set, so the new row starts with default values.
			var dto = new VideoChannelLaunchesInformationDTO()
			{
				VideoChannelIndex = videoChannelIndex
			};
			
			await context.VideoChannelLaunchesInformation.AddAsync(dto, cancellationToken);
			
			// Only a unique-key violation counts as expected. A second create for the same channel
			// then returns false without calling VideoChannelLaunchesWasCreated or FailureOccured,
			// while other database errors are reported as failures.
			return await SaveChangesAnd(
				exception => 
					exception is DbUpdateException {InnerException: PostgresException postgresException} && 
					postgresException.SqlState == PostgresErrorCodes.UniqueViolation,
				context,
				() => reporter.VideoChannelLaunchesWasCreated(), 
				cancellationToken);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}
	
	/// <summary>
	/// Applies flagged field changes to one page of launch-history rows.
	/// </summary>
	async Task<bool> IChannelsReservingHistoryStorage
			.UpdateLaunchesInformationAsync(
				int skipCount, 
				int takeCount, 
				IUpdateVideoChannelLaunchesInformationReporter reporter, 
				UpdateVideoChannelLaunchesInformationModel model,
				CancellationToken cancellationToken)
	{
		try
		{
			if (takeCount < 0)
				throw new StorageException("TakeCount can not be less then 0");

			if (skipCount < 0)
				throw new StorageException("SkipCount can not be less then 0");
			
			await using var context = GetContext();
			
			var dtoes = 
				context.VideoChannelLaunchesInformation.Skip(skipCount).Take(takeCount).AsAsyncEnumerable();

			await foreach (var dto in dtoes)
			{
				// Each field is copied only when flagged WantToModify.Yes, so a call can, for
				// example, update LastRequestTime alone and keep LaunchesCount.
				if (model.LaunchesCount.WantToModify == WantToModify.Yes)
					dto.LaunchesCount = model.LaunchesCount.Value;
				if (model.LastLaunchTime.WantToModify == WantToModify.Yes)
					dto.LastLaunchTime = 
						model.LastLaunchTime.Value;
				if (model.RequestsCountBeforeLaunch.WantToModify == WantToModify.Yes)
					dto.RequestsCountBeforeLaunch = model.RequestsCountBeforeLaunch.Value;
				if (model.LastRequestTime.WantToModify == WantToModify.Yes)
					dto.LastRequestTime = 
						model.LastRequestTime.Value;
				if (model.LastRequestDurationInMilliSeconds.WantToModify == WantToModify.Yes)
					dto.LastRequestDurationInMilliSeconds = 
						model.LastRequestDurationInMilliSeconds.Value;
			}
			
			// As in the other paged updates, the command from the page bounds goes to the success
			// callback.
			var command = VideoChannelNotFoundException.Create(skipCount, takeCount);
			
			
			return await SaveChangesAnd(
				exception => exception is DbUpdateException {InnerException: PostgresException},
				context,
				() => reporter.VideoChannelLaunchesInformationWasUpdated(command), 
				cancellationToken);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}
	

	/// <summary>
	/// Unpaged variant: updates every launch-history row with the flagged fields.
	/// </summary>
	async Task<bool> IChannelsReservingHistoryStorage
			.UpdateLaunchesInformationAsync(
				IUpdateVideoChannelLaunchesInformationReporter reporter, 
				UpdateVideoChannelLaunchesInformationModel model, 
				CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var dtoes = 
				context.VideoChannelLaunchesInformation.AsAsyncEnumerable();

			await foreach (var dto in dtoes)
			{
				// Mirrors the paged field-by-field copy. Unflagged fields keep their stored
				// values.
				if (model.LaunchesCount.WantToModify == WantToModify.Yes)
					dto.LaunchesCount = model.LaunchesCount.Value;
				if (model.LastLaunchTime.WantToModify == WantToModify.Yes)
					dto.LastLaunchTime = model.LastLaunchTime.Value;
				if (model.RequestsCountBeforeLaunch.WantToModify == WantToModify.Yes)
					dto.RequestsCountBeforeLaunch = model.RequestsCountBeforeLaunch.Value;
				if (model.LastRequestTime.WantToModify == WantToModify.Yes)
					dto.LastRequestTime = model.LastRequestTime.Value;
				if (model.LastRequestDurationInMilliSeconds.WantToModify == WantToModify.Yes)
					dto.LastRequestDurationInMilliSeconds = model.LastRequestDurationInMilliSeconds.Value;
			}
			
			return await SaveChangesAnd(
				exception => exception is DbUpdateException {InnerException: PostgresException},
				context,
				() => reporter.VideoChannelLaunchesInformationWasUpdated(), 
				cancellationToken);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}
	#endregion
	#endregion

	#endregion
	
	#region UserActions
	#region Read operations

	/// <summary>
	/// Returns one page of user actions matching optional filters, newest first.
	/// </summary>
	async Task<bool> IUserActionsRepository.GetManyByFilterAsync(
		GetUserActionsFilterModel filterModel,
		ICollectUserActionReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			// Rows are only read, so tracking is turned off to avoid change-tracker overhead.
			var resultSet = context.UserActionsHistory.AsNoTracking();
		
			// Each filter is applied only when its value is present, and present filters combine
			// with AND. With no filters set, every action matches.
			if (filterModel.UserId.HasValue)
				resultSet = resultSet.Where(x => x.UserId == filterModel.UserId.Value.InternalId);
            
			if (filterModel.ActionType.HasValue)
				resultSet = resultSet.Where(x => x.ActionType == filterModel.ActionType.Value);
            
			// Both date bounds are inclusive, so an action stamped exactly at DateFrom or DateTo
			// is included.
			if (filterModel.DateFrom.HasValue)
				resultSet = resultSet.Where(x => x.DateTime >= filterModel.DateFrom.Value);
            
			if (filterModel.DateTo.HasValue)
				resultSet = resultSet.Where(x => x.DateTime <= filterModel.DateTo.Value);
			
			// Ordering comes before paging so that each page is a stable slice by date rather than
			// an arbitrary set of rows.
			resultSet = resultSet.OrderByDescending(x => x.DateTime);
            
			
			// PageNumber is one-based here: page 1 with size 20 skips 0 rows, and page 3 skips 40.
			// A PageNumber of 0 gives a negative skip.
			var paginatedResult = resultSet
				.Skip((filterModel.PageNumber - 1) * filterModel.PageSize)
				.Take(filterModel.PageSize);

			// The &= operator always evaluates TryCollect, so every row on the page is offered.
			// The result is false if the reporter declined any of them.
			var hasContinue = true;
			foreach (var dto in paginatedResult)
				hasContinue &= reporter.TryCollect(dto.ToDomain());

			return hasContinue;
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}
	}

	/// <summary>
	/// Counts the actions matching the same filters as GetManyByFilterAsync. Ordering and paging
	/// are left out because they do not change the total.
	/// </summary>
	async Task<bool> IUserActionsRepository.GetCountByFilterAsync(
		GetUserActionsFilterModel filterModel,
		IUserActionsCountReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			
			var resultSet = context.UserActionsHistory.AsNoTracking();

			// These filter branches must stay in step with the ones in GetManyByFilterAsync, or
			// the count and the pages disagree.
			if (filterModel.UserId.HasValue)
				resultSet = resultSet.Where(x => x.UserId == filterModel.UserId.Value.InternalId);
            
			if (filterModel.ActionType.HasValue)
				resultSet = resultSet.Where(x => x.ActionType == filterModel.ActionType.Value);
            
			if (filterModel.DateFrom.HasValue)
				resultSet = resultSet.Where(x => x.DateTime >= filterModel.DateFrom.Value);
            
			if (filterModel.DateTo.HasValue)
				resultSet = resultSet.Where(x => x.DateTime <= filterModel.DateTo.Value);

			var count = await resultSet.CountAsync(cancellationToken);

			reporter.CountResult(count);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}
	#endregion

	#region Write operations

	/// <summary>
	/// Saves one user-action log row. When the action is a user deleting their own account, it also
	/// removes that user afterwards.
	/// </summary>
	async Task<bool> IUserActionsWriter.LogUserActionAsync(UserActionLogModel model, ILogUserActionReporter reporter, CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();

			var record = new UserActionDTO
			{
				UserId = model.User.InternalId,
                ActionType = model.ActionType,
                ContextType = model.ContextType,
                ContextId = model.ContextId,
                PreviousStateJson = model.PreviousStateJson,
                NewStateJson = model.NewStateJson,
                ActionDetails = model.ActionDetails,
                DateTime = model.DateTime,
                Success = model.Success,
                ErrorMessage = model.ErrorMessage
			};

			// The log row is saved before any removal, so it stays stored even if the later user
			// removal fails.
			await context.AddAsync(record, cancellationToken);
			await context.SaveChangesAsync(cancellationToken);

			// Self-deletion is recognised when the action is Delete, the context type is User, and
			// the context id equals the acting user's id.
			if (model.ActionType == UserActionType.Delete &&
			    model.ContextType == UserActionContextType.User &&
			    model.User.InternalId == model.ContextId)
			{
				// Clearing the tracker detaches the just-saved log entity. FindAsync then has
				// nothing tracked to return and loads the user from the database, and the next
				// save touches only the removal.
				context.ChangeTracker.Clear();
				// An already-missing user is skipped silently, and the method still returns true.
				var userRecord = await context.Users.FindAsync(model.User.InternalId);
				if (userRecord is not null)
				{
					context.Users.Remove(userRecord);
					await context.SaveChangesAsync(cancellationToken);
				}
			}
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	#endregion

	#endregion
	#region EventsHandling (Domain/EventsHandling)
	
	#region ToDoList

	#region Read Operations

	/// <summary>
	/// Confirms that a to-do list with the given id exists. The bool result mirrors the answer.
	/// </summary>
	async Task<bool> IEventsHandlingConfigStorage.CheckForExistence(
		ToDoListId toDoListId, 
		ICheckForExistenceReporter reporter, 
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var toDoList = await context.EventsHandlingToDoLists
				.FirstOrDefaultAsync(l => l.Id == toDoListId.InternalId, cancellationToken);

			if (toDoList is null)
			{
				reporter.ToDoListNotFound();
				return false;
			}
			
			reporter.ExistingConfirmed();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// Uses the first list whose title matches exactly. If titles repeat, which one is returned
	/// depends on database order.
	/// </summary>
	async Task<bool> IEventsHandlingConfigStorage.TryFindIdByTitle(
		string title,
		ITryFindToDoListIdByTitleReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var toDoList = await
				context.EventsHandlingToDoLists.FirstOrDefaultAsync(l => l.Title == title, cancellationToken);

			if (toDoList is null)
			{
				reporter.ToDoListNotFound();
				return false;
			}
			
			reporter.ToDoListFound(new ToDoListId(toDoList.Id));
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// Loads the list and hands its domain form to the reporter.
	/// </summary>
	async Task<bool> IEventsHandlingConfigStorage.GetToDoList(
		ToDoListId toDoListId,
		IGetToDoListReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var toDoList = await
				context.EventsHandlingToDoLists.FirstOrDefaultAsync(l => l.Id == toDoListId.InternalId, cancellationToken);

			if (toDoList is null)
			{
				reporter.ToDoListNotFound();
				return false;
			}
			reporter.ToDoListFound(toDoList.ToDomain());
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	async Task<bool> IEventsHandlingConfigStorage.GetEventsCount(
		ToDoListId toDoListId,
		IGetEventsCountByToDoListReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var toDoList = await
				context.EventsHandlingToDoLists.FirstOrDefaultAsync(l => l.Id == toDoListId.InternalId, cancellationToken);

			if (toDoList is null)
			{
				reporter.ToDoListNotFound();
				return false;
			}

			// Counts on the server by the list's id without loading any events.
			var count = await context.EventsHandlingEvents.CountAsync(e => e.ToDoListId == toDoListId.InternalId,
				cancellationToken);

			reporter.EventsCountFound(count);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// Returns the CreatedAt value stored when the list was attached.
	/// </summary>
	async Task<bool> IEventsHandlingConfigStorage.GetCreatedAt(
		ToDoListId toDoListId,
		IGetToDoListCreatedAtReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var toDoList = await
				context.EventsHandlingToDoLists.FirstOrDefaultAsync(l => l.Id == toDoListId.InternalId, cancellationToken);

			if (toDoList is null)
			{
				reporter.ToDoListNotFound();
				return false;
			}

			reporter.CreatedAtFound(toDoList.CreatedAt);
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}
	#endregion

	#region Write Operations

	/// <summary>
	/// Creates a to-do list and reports the id the database assigned to it.
	/// </summary>
	async Task<bool> IEventsHandlingConfigStorage.AttachToDoList(
		CreateToDoListModel model,
		IAttachToDoListReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			// CreatedAt is required. A model without it throws inside the try and is reported
			// through FailureOccured.
			if (!model.CreatedAt.HasValue)
				throw new ArgumentException($"Передана модель без заполненного CreatedAt: {model}");
			
			await using var context = GetContext();
			var toDoList = new ToDoListDTO
			{
				Title = model.Title,
				CreatedAt = model.CreatedAt.Value
			};

			await context.EventsHandlingToDoLists.AddAsync(toDoList, cancellationToken);
			await context.SaveChangesAsync(cancellationToken);
			// The id is read after the save, once EF Core has filled in the generated key.
			reporter.ToDoListAttached(new ToDoListId(toDoList.Id));
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// Changes a list's title, but only writes when the new title differs from the stored one.
	/// </summary>
	async Task<bool> IEventsHandlingConfigStorage.UpdateTitle(
		ToDoListId toDoListId,
		string newTitle,
		IUpdateToDoListTitleReporter reporter,
		CancellationToken cancellationToken)
	{
		try
		{
			await using var context = GetContext();
			var toDoList = await
				context.EventsHandlingToDoLists.FirstOrDefaultAsync(l => l.Id == toDoListId.InternalId, cancellationToken);

			if (toDoList is null)
			{
				reporter.ToDoListNotFound();
				return false;
			}
			
			// The comparison is ordinal and case-sensitive, so changing only letter case counts as
			// a change.
			if (!string.Equals(toDoList.Title, newTitle))
			{
				toDoList.Title = newTitle;
				// Update marks the whole entity as modified, so every column is written, not just
				// Title.
				context.EventsHandlingToDoLists.Update(toDoList);
				await context.SaveChangesAsync(cancellationToken);
				
				reporter.TitleUpdated();
			}
			else
				reporter.TitleHasNotBeenChanged();
		}
		catch (Exception ex)
		{
			reporter.FailureOccured(new[] { ex });
			return false;
		}

		return true;
	}

	/// <summary>
	/// There is no try/catch here. Exceptions the CheckForeignKeyViolation predicate rejects, and
	/// errors from the lookup, propagate to the caller.
	/// </summary>
	async Task<bool> IEventsHandlingConfigStorage.Remove(
		ToDoListId toDoListId,
		IRemoveToDoListReporter reporter,
		CancellationToken cancellationToken)
    {
        await using var context = GetContext();
        var toDoList = await context.EventsHandlingToDoLists
            .FirstOrDefaultAsync(l => l.Id == toDoListId.InternalId, cancellationToken);
        
        if (toDoList is null)
        {
            reporter.ToDoListNotFound(toDoListId);
            return false;
        }

        // The removal is only staged. Whether it sticks is decided by the save below.
        context.EventsHandlingToDoLists.Remove(toDoList);

        // When CheckForeignKeyViolation accepts the exception, the result is false and
        // RemovalConfirmed is not called. The list then stays stored.
        return await SaveChangesAnd(
            CheckForeignKeyViolation,
            context,
            () => reporter.RemovalConfirmed(),
            cancellationToken);
    }

    #endregion

	#endregion

	#region Events Work
	#region Read Operations

	/// <summary>
	/// Looks the event up by its registration number, not by its database key.
	/// </summary>
	async Task<bool> IEventsHandlingHistoryStorage.CheckForExistence(long registrationNumber, ICheckForExistenceReporter reporter, CancellationToken cancellationToken)
    {
        try
        {
            await using var context = GetContext();
            var handlingEvent = await context.EventsHandlingEvents
                .FirstOrDefaultAsync(e => e.RegistrationNumber == registrationNumber, cancellationToken);

            if (handlingEvent is null)
            {
                reporter.EventNotFound();
                return false;
            }

            reporter.ExistingConfirmed();
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new[] {e});
            return false;
        }

        return true;
    }

    /// <summary>
    /// A not-taken event is still a found event, so that case returns true while a missing event
    /// returns false.
    /// </summary>
    async Task<bool> IEventsHandlingHistoryStorage.GetDateOftake(long registrationNumber, IGetDateOfTakeReporter reporter, CancellationToken cancellationToken)
    {
        try
        {
            await using var context = GetContext();
            var handlingEvent = await context.EventsHandlingEvents
                .FirstOrDefaultAsync(e => e.RegistrationNumber == registrationNumber, cancellationToken);

            if (handlingEvent is null)
            {
                reporter.EventNotFound();
                return false;
            }

            // The property pattern both tests DateTimeOftake for a value and binds that value to
            // dateOfTake.
            if (handlingEvent.DateTimeOftake is not { } dateOfTake)
            {
                reporter.EventNotTaken();
                return true;
            }

            reporter.DateTimeOftakeFound(dateOfTake);
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new[] { e });
            return false;
        }

        return true;
    }

    /// <summary>
    /// Streams the events that belong to an existing list. Stopping early at the reporter's request
    /// still returns true.
    /// </summary>
    async Task<bool> IEventsHandlingHistoryStorage.RetreiveFrom(ToDoListId toDoListId, IRetrieveEventsFromToDoListReporter reporter, CancellationToken cancellationToken)
    {
        try
		{
			await using var context = GetContext();
			var toDoList = await context.EventsHandlingToDoLists
				.FirstOrDefaultAsync(l => l.Id == toDoListId.InternalId, cancellationToken);

			if (toDoList is null)
			{
				reporter.ToDoListNotFound();
				return false;
			}

			// Events are filtered by list id and enumerated synchronously as the loop runs.
			var events = context.EventsHandlingEvents.Where(e => e.ToDoListId == toDoListId.InternalId);
			foreach(var e in events)
				if (!reporter.TryCollect(e.ToDomain()))
					return true;
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new[] {e});
            return false;
        }

        return true;
    }

    #endregion

    #region Write Operations

    /// <summary>
    /// Inserts a new event under the caller-supplied registration number. The take-related fields
    /// start unset.
    /// </summary>
    async Task<bool> IEventsHandlingHistoryWriter.Create(long registrationNumber, CreateEventsHandlingEventModel model, ICreatingEventsHandlingEventReporter reporter,
	    CancellationToken cancellationToken)
    {
        try
        {
            await using var context = GetContext();
            // The take fields stay at their defaults until UpdateTakeState sets them.
            // DateTimeOfRegistration is also left at its default.
            var dto = new EventsHandlingEventDTO
            {
                RegistrationNumber = registrationNumber,
                ToDoListId = model.ToDoListId.InternalId,
                Type = model.Type,
                SourceType = model.SourceType,
                SourceId = model.SourceId,
                NoticePriority = model.NoticePriority,
                Description = model.Description,
                Title = model.Title,
                DateTimeOfObservation = model.DateTimeOfObservation,
                DateTimeOftake = default,
                DateTimeOfRegistration = default,
                EncryptedTakeMessage = default,
                TakeMessageIV = default
            };

            await context.EventsHandlingEvents.AddAsync(dto, cancellationToken);

            return await SaveChangesAnd(
	            exception => 
		            exception is DbUpdateException {InnerException: PostgresException postgresException} && 
		            postgresException.SqlState == PostgresErrorCodes.ForeignKeyViolation,
	            context,
	            reporter.CreatingRegistered, 
	            cancellationToken);
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new[] {e});
            return false;
        }
    }

    /// <summary>
    /// Records when an event was taken, together with the encrypted take message and its IV.
    /// </summary>
    async Task<bool> IEventsHandlingHistoryWriter.UpdateTakeState(long registrationNumber, UpdateTakeStateModel<Encrypted<string>, IV> model, IUpdateTakeStateReporter reporter, CancellationToken cancellationToken)
    {
        try
        {
            await using var context = GetContext();
            var handlingEvent = await context.EventsHandlingEvents
                .FirstOrDefaultAsync(e => e.RegistrationNumber == registrationNumber, cancellationToken);

            if (handlingEvent is null)
            {
                reporter.EventNotFound();
                return false;
            }

            // The three take fields are written together so the message ciphertext always travels
            // with its IV.
            handlingEvent.DateTimeOftake = model.DateTimeOfTake;
            handlingEvent.EncryptedTakeMessage = model.EncryptedTakeMessage;
            handlingEvent.TakeMessageIV = model.TakeMessageIV;
            
            // This uses the context's SaveChangesAndGetResultAsync with a foreign-key predicate
            // and TakeStateUpdating as its callback. Its result is not used, and the method
            // returns true when the call completes without throwing.
            await context.SaveChangesAndGetResultAsync(
	            exception => 
		            exception is DbUpdateException {InnerException: PostgresException postgresException} && 
		            postgresException.SqlState == PostgresErrorCodes.ForeignKeyViolation,
	            reporter.TakeStateUpdating, 
	            cancellationToken);
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new[] {e});
            return false;
        }

        return true;
    }

    /// <summary>
    /// Deletes a single event found by registration number. Database errors during the save are
    /// reported through FailureOccured.
    /// </summary>
    async Task<bool> IEventsHandlingHistoryWriter.Remove(long registrationNumber, EventsHandlingEvent? handlingEvent, IRemoveEventsHandlingEventReporter reporter,
	    CancellationToken cancellationToken)
    {
        try
        {
            await using var context = GetContext();
            var handlingEventDto = await context.EventsHandlingEvents
                .FirstOrDefaultAsync(e => e.RegistrationNumber == registrationNumber, cancellationToken);

            if (handlingEventDto is null)
            {
                reporter.EventNotFound();
                return false;
            }

            context.EventsHandlingEvents.Remove(handlingEventDto);
            await context.SaveChangesAsync(cancellationToken);
            
            reporter.EventRemoved();
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new[] {e});
            return false;
        }

        return true;
    }

    /// <summary>
    /// Deletes the listed events from one to-do list after confirming the list exists.
    /// </summary>
    async Task<bool> IEventsHandlingHistoryWriter.RemoveMany(ToDoListId toDoListId, long[] registrationNumbers, IRemoveEventsHandlingEventsFromToDoListReporter reporter,
																CancellationToken cancellationToken)
    {
        try
        {
            await using var context = GetContext();
            var toDoList = await context.EventsHandlingToDoLists
                .FirstOrDefaultAsync(l => l.Id == toDoListId.InternalId, cancellationToken);

            if (toDoList is null)
            {
                reporter.ToDoListNotFound();
                return false;
            }

            // Each number runs its own ExecuteDeleteAsync, which goes straight to the database and
            // bypasses the change tracker. Numbers that are unknown, repeated, or belong to
            // another list delete nothing and produce no separate report, and an empty array still
            // ends in EventsRemoved.
            foreach (var number in registrationNumbers)
                await context.EventsHandlingEvents.Where(e => e.RegistrationNumber == number && e.ToDoListId == toDoListId.InternalId).ExecuteDeleteAsync();

            reporter.EventsRemoved();
	        return true;
        }
        catch (Exception e)
        {
            reporter.FailureOccured(new[] {e});
            return false;
        }
    }
    #endregion
    #endregion
	#endregion
}
