using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using NodaTime;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.Shared.EventsHandling;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;
using TelreRex.Enterprise.Storage.Entities.EventsHandling;

namespace TelreRex.Enterprise.Storage;

/// <summary>
///     Хранилище конфигурации.
/// </summary>
public abstract partial class BaseImplementationStorage : IStorage,
    IVideoServersConfigurationRepository,
    IServersConfigurationRepository<VideoServerId, VideoServerConfiguration, VideoServerIdentity>,
    IAnalyticsServersConfigurationRepository,
    IServersConfigurationRepository<AnalyticsServerId, AnalyticsServerConfiguration, AnalyticsServerIdentity>,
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
    /// <inheritdoc/>
    public async Task<bool> TryUpdateRolePropertiesAsync(
        RoleId id,
        RolePropertiesUpdateRequest properties,
        ICreateOrUpdateRoleReporter reporter,
        CancellationToken cancellationToken)
    {
        var isChangedPrimaryProperty = false;
        var isChangedSubjectLocalSecurity = false;
        RoleLocalSecurity updatedRoleLocalSecurity;
        RoleDescription updatedProperties;

        await using (var context = GetContext())
        {
            var roleDto = context.Roles
                .Include(r => r.Users)
                .Include(r => r.ParentRoles)
                .FirstOrDefault(r => r.Id == id.InternalId);

            if (roleDto is null)
            {
                reporter.RoleNotFound();
                return false;
            }

            roleDto.Name = MethodsHelper.ChangedOrNotValueMethod(ref isChangedPrimaryProperty, roleDto.Name, properties.RoleName);
            if (properties.Properties is not null)
            {
                var localSecurityUpdate = properties.Properties.LocalSecurity; 
                roleDto.ProfileName =
                    MethodsHelper.ChangedOrNotNullableValueMethod(ref isChangedPrimaryProperty, roleDto.ProfileName, properties.Properties.ProfileName);
                roleDto.ForbidArchiveExport = MethodsHelper.ChangedOrNotValueMethod(
                    ref isChangedSubjectLocalSecurity,
                    roleDto.ForbidArchiveExport,
                    localSecurityUpdate?.ForbidArchiveExport);
                roleDto.PutWatermark = MethodsHelper.ChangedOrNotValueMethod(
                    ref isChangedSubjectLocalSecurity,
                    roleDto.PutWatermark,
                    localSecurityUpdate?.PutWatermark);
                roleDto.ForbidReports = MethodsHelper.ChangedOrNotValueMethod(
                    ref isChangedSubjectLocalSecurity,
                    roleDto.ForbidReports,
                    localSecurityUpdate?.ForbidReports);
                roleDto.ForbidSettings = MethodsHelper.ChangedOrNotValueMethod(
                    ref isChangedSubjectLocalSecurity,
                    roleDto.ForbidSettings,
                    localSecurityUpdate?.ForbidSettings);
                roleDto.ForbidSnapshots = MethodsHelper.ChangedOrNotValueMethod(
                    ref isChangedSubjectLocalSecurity,
                    roleDto.ForbidSnapshots,
                    localSecurityUpdate?.ForbidSnapshots);
            }

            var savedWithNoErrors = await SaveChangesAnd(CheckUniqueViolation, context, () => reporter.RoleWithTheSameNameAlreadyExist(properties.RoleName!), cancellationToken);
            if (!savedWithNoErrors)
                return false;

            updatedRoleLocalSecurity = new RoleLocalSecurity(new RoleIdentity(id, roleDto.Name),
                roleDto.ToLocalSecurity());
            updatedProperties = roleDto.ToRoleDescription();
        }

        if (isChangedSubjectLocalSecurity)
            RoleLocalSecurityChanged?.Invoke(updatedRoleLocalSecurity);
        if (isChangedPrimaryProperty)
            RolePropertiesChanged?.Invoke(updatedProperties);
        return true;
    }
    /// <inheritdoc/>
    public async Task<AnalyticsEventTrigger?> TryUpdateTriggerAsync(
        TriggerId triggerId,
        UpdateAnalyticsEventTriggerRequest request,
        ITriggerOperationReporter reporter,
        CancellationToken cancellationToken)
    {
        AnalyticsEventTrigger updatedTrigger;
        await using (var context = GetContext())
        {
            var analyticsDto =
                await context.EventsHandlingTriggers.Where(dto =>
                        dto.Id == triggerId.InternalId && dto.GroupId != null)
                    .OfType<AnalyticsEventTriggerDTO>()
                    .Include(t => t.Channels).Include(t => t.ToDoList).FirstOrDefaultAsync(cancellationToken);
            if (analyticsDto is null)
            {
                reporter.TriggerNotFound(triggerId);
                return null;
            }

            if (request.Channels is not null)
            {
                var extendedChannels = Convert(request.Channels, reporter);
                var comparer = new ChannelsDTOContentEqualityComparer();
                var toAdd = extendedChannels.Except(analyticsDto.Channels, comparer).ToArray();
                var toRemove = analyticsDto.Channels.Except(extendedChannels, comparer).ToArray();
                foreach (var channelsDTO in toRemove)
                    analyticsDto.Channels.Remove(channelsDTO);
                analyticsDto.Channels.AddRange(toAdd);
            }

            if (request.EventKind is not null && analyticsDto.EventKind != request.EventKind.InternalName)
                analyticsDto.EventKind = request.EventKind.InternalName;
            if (request.Expression is not null && analyticsDto.Args != request.Expression)
                analyticsDto.Args = request.Expression;
            if (request.Name is not null && analyticsDto.Name != request.Name)
                analyticsDto.Name = request.Name;
            if (request.Severity.HasValue && analyticsDto.Severity != request.Severity.Value)
                analyticsDto.Severity = request.Severity.Value;
            if (request.SilenceTime.HasValue && analyticsDto.SilenceTime != Duration.FromTimeSpan(request.SilenceTime.Value))
                analyticsDto.SilenceTime = Duration.FromTimeSpan(request.SilenceTime.Value);

            if (request.ToDoListId is not null && analyticsDto.ToDoListId != request.ToDoListId.Value.InternalId)
            {
                var toDoList = await TryGetToDoListInternalAsync(context, request.ToDoListId.Value, reporter, cancellationToken);
                analyticsDto.ToDoList = toDoList;
            }

            await context.SaveChangesAsync(cancellationToken);
            updatedTrigger = Convert(analyticsDto, ConvertToIdentityOrNull(analyticsDto.ToDoList), reporter);
        }

        ConfigGroupTriggersChanged?.Invoke();
        return updatedTrigger;
    }
#if OUT_OF_BUILD // alien (context.AnalyticsServers, Address, AnalyticsServerAddressChanged exist nowhere); the copy built of TryUpdateUriAsync is TelreRex.Enterprise.Storage/BaseImplementationStorage.Updates.cs
    /// <inheritdoc/>
    public async Task<bool> SetServerAddressAsync(
        AnalyticsServerId serverId,
        IServerConfigurationReporter reporter,
        ServerAddress newServerAddress,
        CancellationToken cancellationToken)
    {
        await using var context = GetContext();

        var serverDto = await context.AnalyticsServers.FirstOrDefaultAsync(s => s.Id == serverId.InternalId);
        if (serverDto is null)
        {
            reporter.ServerNotFound(serverId);
            return false;
        }

        var isChanged = false;
        serverDto.Address = MethodsHelper.ChangedOrNotNullableValueMethod(ref isChanged, serverDto.Address, newServerAddress);

        if (!isChanged)
            return true;

        await context.SaveChangesAsync(cancellationToken);
        AnalyticsServerAddressChanged?.Invoke(serverId, newServerAddress);
        return true;
    }
#endif
}
