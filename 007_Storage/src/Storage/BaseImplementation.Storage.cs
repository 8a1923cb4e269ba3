using Microsoft.EntityFrameworkCore;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.Storage
{
    public abstract partial class BaseImplementationStorage : 
        IStorage,
        IVideoServersConfigurationRepository, IAnalyticsServersConfigurationRepository,
        IUsersRepository, IRolesRepository, 
        IChannelsReservingConfigStorage, IChannelsReservingStateStorage, IChannelsReservingHistoryStorage,
        IUserActionsRepository, IUserActionsWriter,
        IEventsHandlingConfigStorage, IEventsHandlingHistoryStorage, IEventsHandlingHistoryWriter
    {
#if OUT_OF_BUILD // alien: TelreRex.Utils serializers and DbSets UserPermissions/SubordinatesPermission exist nowhere, Roles.FindAsync(name) searches the key with a name; this piece builds only TrimAsync (below)
        protected static readonly ISerializer serializer =
            new DefaultSerializer();
        protected static readonly IDeserializer deserializer =
            new DefaultDeserializer();

        #region Servers

        public async ValueTask<IReadOnlyList<RoleId>> RemoveVideoServerConfiguration(
            VideoServerId serverId, CancellationToken cancellationToken)
        {
            await using var context = GetContext();
            var query = context.ServerPermissions
                .Where(r => r.InternalId == serverId.ToString());

            if (!query.Any())
                return Array.Empty<RoleId>();

            var roleIds = query
                .Select(r => new RoleId(r.Id))
                .ToList();
            context.ServerPermissions.RemoveRange(query);
            await context.SaveChangesAsync(cancellationToken)
                .ConfigureAwait(false);
            return roleIds;
        }

        public async ValueTask<IReadOnlyList<RoleId>> RemoveAnalyticsServerConfiguration(
            AnalyticsServerId serverId, CancellationToken cancellationToken)
        {
            await using var context = GetContext();
            var query = context.AnalyticsServerConfigurations
                .Where(r => r.Url == serverId.ToString());

            if (!query.Any())
                return Array.Empty<RoleId>();

            var roleIds = query
                .Select(r => new RoleId(r.Id))
                .ToList();
            context.AnalyticsServerConfigurations.RemoveRange(query);
            await context.SaveChangesAsync(cancellationToken)
                .ConfigureAwait(false);
            return roleIds;
        }

        #endregion

        #region Roles

        public async ValueTask<RoleIdentity> CreateOrUpdateRole(
            ICreateOrUpdateRoleReporter reporter, 
            string? name, CancellationToken cancellationToken)
        {
            await using var context = GetContext();
            RoleDTO roleDTO;
            if (name == null)
            {
                roleDTO = new();
                name = roleDTO.Name;
            }
            else
            {
                var entry = await context.Roles.FindAsync(name);
                if (entry != null)
                    return new(entry.Id);

                roleDTO = new() { Name = name };
            }

            context.Roles.Add(roleDTO);
            await context.SaveChangesAsync(cancellationToken)
                .ConfigureAwait(false);

            var roleId = new RoleId(roleDTO.Id);
            await reporter.CreatedOrUpdated(
                roleId, name, cancellationToken)
                .ConfigureAwait(false);

            return new RoleIdentity(roleId);
        }

        public async ValueTask<bool> RemoveRole(
            IRemoveRoleReporter reporter, 
            string name, CancellationToken cancellationToken)
        {
            await using var context = GetContext();
            var entry = await context.Roles.FindAsync(name)
                .ConfigureAwait(false);
            if (entry == null)
                return false;

            var roleId = new RoleId(entry.Id);

            context.Roles.Remove(entry);
            context.ServerPermissions.RemoveRange(
                context.ServerPermissions
                    .Where(r => r.Id == entry.Id));
            context.UserPermissions.RemoveRange(
                context.UserPermissions
                    .Where(r => r.Id == entry.Id));
            context.SubordinatesPermission.RemoveRange(
                context.SubordinatesPermission
                    .Where(r => r.SuperiorId == entry.Id ||
                        r.SubordinatesId == entry.Id));
            await context.SaveChangesAsync(cancellationToken)
                .ConfigureAwait(false);

            await reporter.Removed(roleId, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }

        #endregion
#endif

        public async Task TrimAsync(
            VideoServerId serverId, DateTime trimTime, ICommonReporter reporter,
            CancellationToken cancellationToken)
        {
            await using var context = GetContext();
            var nTrimTime = LocalDateTime.FromDateTime(trimTime);
            var entries = await context.ReservationHistories
                .Where(r =>
                    r.BackupChannelDateTimeStart < nTrimTime &&
                    r.BackupVideoServerInternalId == serverId.ToString())
                .ToArrayAsync(cancellationToken);
            var nearest = entries
                .Where(r => r.ReservedChannelDateTimeStart < nTrimTime &&
                        r.ReservedChannelDateTimeEnd >= nTrimTime);
            var abandoned = entries
                .Where(r => r.ReservedChannelDateTimeEnd <= nTrimTime);

            foreach (var entity in nearest)
            {
                var diff = nTrimTime - entity.BackupChannelDateTimeStart;
                entity.BackupChannelDateTimeStart = nTrimTime;
                entity.ReservedChannelDateTimeStart += diff;
            }

            context.ReservationHistories.RemoveRange(abandoned);

            await context.SaveChangesAsync(cancellationToken);
        }
    }
}
