using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using TelreRex.Enterprise.Domain.ChannelsReserving;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Infrastructure;
using TelreRex.Enterprise.Domain.Servers.Config;
using TelreRex.Enterprise.Domain.Shared;
using TelreRex.Enterprise.Domain.UserActions;
using TelreRex.Enterprise.Domain.UsersConfig;
using TelreRex.Enterprise.Storage.Entities;

namespace TelreRex.Enterprise.Storage;

public abstract partial class BaseImplementationStorage : IStorage
{
    public async Task<bool> TryUpdatePasswordAsync(AnalyticsServerId serverId,
        string password,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        IV iv = GuardantService.GetRandomIV(reporter);

        if (!GuardantService.TryEncodeString(password, iv, reporter, out var encodedPassword))
        {
            return false;
        }

        await using var context = GetContext();

        var entity = await context.AnalyticsServerConfigurations
            .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

        if (entity == null)
        {
            reporter.ServerNotFound();

            return false;
        }

        entity.Salt = iv.Value;
        entity.Password = encodedPassword.Value;
        entity.EncryptMethod = encodedPassword.Method;

        await context.SaveChangesAsync(cancellationToken);

        if (TryConvert(serverId, entity, reporter, out var newConfiguration))
        {
            AnalyticsServerUpdated?.Invoke(serverId, newConfiguration,
                newConfiguration with { Password = password });
        }

        return true;
    }

    public async Task<bool> TryUpdatePasswordAsync(VideoServerId serverId,
        string password,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        IV iv = GuardantService.GetRandomIV(reporter);

        if (!GuardantService.TryEncodeString(password, iv, reporter, out var encodedPassword))
        {
            return false;
        }

        await using var context = GetContext();

        var entity = await context.ServerConfigurations
            .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

        if (entity == null)
        {
            reporter.ServerNotFound();

            return false;
        }

        if (!GuardantService.TryDecode(
                new EncryptedValue<byte[]>(entity.PublicKey, entity.EncryptMethod),
                new IV(entity.Salt), reporter, out var decodedPublicKey))
        {
            return false;
        }

        if (!GuardantService.TryEncode(decodedPublicKey, iv, reporter, out var encodedPublicKey,
                encodedPassword.Method))
        {
            return false;
        }

        entity.PublicKey = encodedPublicKey.Value;
        entity.Password = encodedPassword.Value;
        entity.Salt = iv.Value;
        entity.EncryptMethod = encodedPassword.Method;

        await context.SaveChangesAsync(cancellationToken);

        if (TryConvert(entity, serverId, reporter, out var newConfiguration))
        {
            VideoServerUpdated?.Invoke(serverId, newConfiguration,
                newConfiguration with { Password = password });
        }

        return true;
    }

    public async Task<bool> TryUpdatePublicKeyAsync(VideoServerId serverId,
        byte[] publicKey,
        IServerConfigurationReporter reporter,
        CancellationToken cancellationToken)
    {
        IV iv = GuardantService.GetRandomIV(reporter);

        if (!GuardantService.TryEncode(publicKey, iv, reporter, out var encodedPublicKey))
        {
            return false;
        }

        await using var context = GetContext();

        var entity = await context.ServerConfigurations
            .FirstOrDefaultAsync(r => r.InternalId == serverId.ToString(), cancellationToken);

        if (entity == null)
        {
            reporter.ServerNotFound();

            return false;
        }

        if (!GuardantService.TryDecodeString(
                new EncryptedValue<string>(entity.Password, entity.EncryptMethod),
                new IV(entity.Salt), reporter, out var decodedPassword))
        {
            return false;
        }

        if (!GuardantService.TryEncodeString(decodedPassword, iv, reporter, out var encodedPassword,
                encodedPublicKey.Method))
        {
            return false;
        }

        entity.PublicKey = encodedPublicKey.Value;
        entity.Password = encodedPassword.Value;
        entity.Salt = iv.Value;
        entity.EncryptMethod = encodedPublicKey.Method;

        await context.SaveChangesAsync(cancellationToken);

        if (TryConvert(entity, serverId, reporter, out var newConfiguration))
        {
            VideoServerUpdated?.Invoke(serverId, newConfiguration,
                newConfiguration with { PublicKey = publicKey });
        }

        return true;
    }
#if OUT_OF_BUILD // alien (RoleLocalSecurity.TryCreate, RolesValidator, context.UpdateRole exist nowhere); the copy built of TryUpdateRolePropertiesAsync is Storage/BaseImplementationStorage.RolesAndTriggersUpdates.cs
    public async Task<bool> UpdateRole(RoleId id, RolePropertiesUpdateRequest properties,
        ICreateOrUpdateRoleReporter reporter,
        CancellationToken cancellationToken)
    {
        if (!RoleLocalSecurity.TryCreate(
                properties.LocalSecurity,
                reporter,
                out var localSecurity))
        {
            return false;
        }

        if (!RoleDescription.TryCreate(
                properties.Description,
                b => b.MaxLength(RolesValidator.RoleMaxLength, RolePropertyLengthKind.Glyph,
                    Direction.Increase),
                reporter,
                out var description))
        {
            return false;
        }

        await using var context = GetContext();

        bool updated = false;

        await context
            .UpdateRole(id, r =>
                {
                    if (localSecurity.Value != r.LocalSecurity)
                    {
                        r.LocalSecurity = localSecurity.Value;

                        updated = true;
                    }

                    if (description.Value != r.Description)
                    {
                        r.Description = description.Value;

                        updated = true;
                    }
                },
                node => reporter.RoleNotFound(),
                cancellationToken);

        if (updated)
        {
            RoleUpdated?.Invoke(id);
        }

        return true;
    }
#endif
}
