/*
 * Updates a stored analytics server address, a user and a user group. Each update uses its own
 * context from GetContext and reports a missing record through the passed reporter, returning
 * false. Changes are saved before any change event is raised, so subscribers hear only about
 * updates that were written. User and group saves go through SaveChangesAnd with
 * CheckUniqueViolation and a callback that reports a duplicate name.
 */
using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Storage.Entities;
using System;
using System.Linq;
using System.Threading.Tasks;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using System.Threading;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.EventsHandling;

namespace TelreRex.Enterprise.Storage
{
    public abstract partial class BaseImplementationStorage : IStorage
    {

        /// <summary>
        /// Returns true both when the address is written and when it already matches. It returns
        /// false only when no record has this server id.
        /// </summary>
        public async Task<bool> TryUpdateUriAsync(AnalyticsServerId serverId, ServerAddress newServerAddress, IServerConfigurationReporter reporter, CancellationToken cancellationToken)
        {
            AnalyticsServerConfigurationDTO? rec;

            await using (var context = this.GetContext())
            {
                // Server ids are stored as strings, so the lookup compares InternalId with
                // serverId.ToString().
                rec = await context.AnalyticsServerConfigurations.FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);
                if(rec == null)
                {
                    reporter.ServerNotFound();
                    return false;
                }
                else if(rec.Url == newServerAddress.ToString())
                {
                    return true;
                }

                // TryConvert runs before Url is overwritten, so newConfigration still holds the
                // old address. The event then gets it as the old value and a copy with Address
                // replaced as the new one.
                var converted = this.TryConvert(serverId, rec, reporter, out var newConfigration);
                rec.Url = newServerAddress.ToString();
                await context.SaveChangesAsync(cancellationToken);

                // When conversion fails, the new URL is still saved but no event is raised.
                if(converted)
                {
                    this.AnalyticsServerUpdated?.Invoke(serverId, newConfigration, newConfigration with { Address = newServerAddress });
                }
            }

            return true;
        }

        public async Task<bool> TryUpdateUserAsync(UserId userId, UserPropertiesUpdateRequest userProperties, ICreateOrUpdateUserReporter reporter, CancellationToken cancellationToken)
        {
            await using (var context = this.GetContext())
            {
                // Unlike the server lookup, this query is synchronous and does not use
                // cancellationToken.
                var userDto = context.Users.FirstOrDefault(r => r.Id == userId.InternalId);
                if(userDto == null)
                {
                    reporter.UserNotFound();
                    return false;
                }

                bool isChangedProperties = false;

                // The helper takes the current value and the requested one, which is null when no
                // login is given. It sets the flag by ref, and its result is assigned back.
                userDto.Login = MethodsHelper.ChangedOrNotValueMethod(ref isChangedProperties, userDto.Login, userProperties.Login?.Name);

                // A password change sets neither flag, so updating only the password saves the new
                // hash but raises no event.
                if (userProperties.Password != null)
                {
                    // A hashing failure returns before any save, so earlier edits to the tracked
                    // entity are never written.
                    if (!this.GuardantService.TryCalcPasswordHash(userProperties.Password, reporter, out var passwordHash))
                    {
                        return false;
                    }
                    userDto.PasswordHash = passwordHash.ToBase64();
                    userDto.EncryptMethod = passwordHash.EncryptMethod;
                }

                // Local security changes have their own flag because they raise a separate event
                // from profile and login changes.
                bool isChangedSecurityLocal = false;

                if (userProperties.Properties != null)
                {
                    var localSecurity = userProperties.Properties.LocalSecurity;

                    userDto.ProfileName = MethodsHelper.ChangedOrNotNullableValueMethod(ref isChangedProperties, userDto.ProfileName, userProperties.Properties.ProfileName);
                    userDto.ForbidArchiveExport = MethodsHelper.ChangedOrNotValueMethod(ref isChangedSecurityLocal, userDto.ForbidArchiveExport, localSecurity?.ForbidArchiveExport);
                    userDto.PutWatermark = MethodsHelper.ChangedOrNotValueMethod(ref isChangedSecurityLocal, userDto.PutWatermark, localSecurity?.PutWatermark);
                    userDto.ForbidReports = MethodsHelper.ChangedOrNotValueMethod(ref isChangedSecurityLocal, userDto.ForbidReports, localSecurity?.ForbidReports);
                    userDto.ForbidSettings = MethodsHelper.ChangedOrNotValueMethod(ref isChangedSecurityLocal, userDto.ForbidSettings, localSecurity?.ForbidSettings);
                    userDto.ForbidSnapshots = MethodsHelper.ChangedOrNotValueMethod(ref isChangedSecurityLocal, userDto.ForbidSnapshots, localSecurity?.ForbidSnapshots);
                }

                // If the save hits a uniqueness violation, the requested login is reported as
                // already taken and false is returned.
                if (!await this.SaveChangesAnd(CheckUniqueViolation, context, () => reporter.UserWithTheSameNameAlreadyExist(userProperties.Login!), cancellationToken))
                {
                    return false;
                }

                // Both events are built from the updated DTO after the save, so they carry the
                // stored values.
                if (isChangedProperties)
                {
                    this.UserPropertiesChanged?.Invoke(userDto.ToUserDescription());
                }
                if (isChangedSecurityLocal)
                {
                    this.UserLocalSecurityChanged?.Invoke(userDto.ToUserLocalSecurity());
                }

                return true;
            }
        }

        public async Task<bool> TryUpdateUserGroupAsync(UserGroupId groupId, UserGroupProperties properties, ICreateOrUpdateUserGroupReporter reporter, CancellationToken cancellationToken)
        {
            await using (var context = this.GetContext())
            {
                var groupDTO = context.Groups.FirstOrDefault(r => r.Id == groupId.InternalId);
                if (groupDTO == null)
                {
                    reporter.UserGroupNotFound();
                    return false;
                }

                // A null name leaves the current name in place, but the save still runs.
                if (properties.GroupName != null)
                {
                    groupDTO.Name = properties.GroupName;
                }

                // Group updates raise no change event. The duplicate callback reports the
                // requested group name.
                if (!await this.SaveChangesAnd(CheckUniqueViolation, context, () => reporter.UserGroupWithTheSameNameAlreadyExist(properties.GroupName), cancellationToken))
                {
                    return false;
                }

                return true;
            }
        }
    }
}
