/*
 * Builds stored video-server permissions by laying a partial permissions request over a role's
 * existing permissions, and turns per-role permission entries into audit items. OverrideWith takes
 * each field from the request when it is present, and otherwise from the old permissions or a zero
 * default. The three Convert methods each pick one area (server, log or a single channel) and pair
 * it with the role's id and name. ToPermissions copies an interface value into the concrete
 * Permissions type that both parts use.
 */
using TelreRex.Enterprise.Domain.Servers.Permissions;
using TelreRex.Enterprise.Domain.Shared.Security;
using TelreRex.Enterprise.SDK.API.RolesApi;
using TelreRex.Enterprise.SDK.Models.PermissionsApi;

namespace TelreRex.Enterprise.Api.Servers.Converters;

internal static class ServerPermissionsConverter
{
    internal static ServerPermissions OverrideWith(this IServerPermissions? oldPermissions, SetVideoServerPermissionsRequest permissions)
    {
        var oldChannelsLength = oldPermissions is not null ? oldPermissions.Channels.Count : 0;
        // Request channels are addressed by id, so the needed length is the highest id plus one;
        // the nullable cast makes Max return null for an empty list, which becomes 0.
        var newChannelsLength = permissions.Channels?.Max(channel => (int?)(channel.Id + 1)) ?? 0;
        // Example: 3 old channels and request ids {5} give length 6, where indexes 0–2 are copied
        // from the old set, index 5 comes from the request, and indexes 3–4 keep the array
        // default.
        var resultLength = Math.Max(oldChannelsLength, newChannelsLength);
        // Duplicate channel ids in the request make ToDictionary throw.
        var channels = permissions.Channels?.ToDictionary(channel => channel.Id, channel => channel.Permissions);
        var newChannels = new ChannelPermissions[resultLength];
        for (int i = 0; i < resultLength; i++)
        {
            if (channels is not null && channels.TryGetValue(i, out var channelPermissions))
            {
                newChannels[i] = channelPermissions;
            }
            else if (oldPermissions is not null && i < oldPermissions.Channels.Count)
            {
                newChannels[i] = ChannelPermissions.CreateFrom(oldPermissions.Channels[i]);
            }
        }

        // When the request has no value, the old level is kept, or ZeroLevel is used if there are
        // no previous permissions.
        var accessLevel = permissions.AccessLevelForEvents is null
            ? (oldPermissions is not null ? oldPermissions.AccessLevelForEvents : AccessLevel.ZeroLevel)
            : AccessLevel.FromUserFriendlyValue(permissions.AccessLevelForEvents.Value);

        return new(permissions.Server ?? ToPermissions(oldPermissions?.Server),
            permissions.Log ?? ToPermissions(oldPermissions?.Log),
            newChannels,
            accessLevel,
            permissions.TxLimit ?? oldPermissions?.TxLimit ?? 0);
    }

    internal static PermissionAuditItem<Permissions>
        ConvertServerPermissions(this ServerPermissionsListEntry<ServerPermissions> permissions)
        => new(new(permissions.Role.Id, permissions.Role.RoleName), permissions.Permissions.Server);

    internal static PermissionAuditItem<Permissions>
        ConvertServersLogPermissions(this ServerPermissionsListEntry<ServerPermissions> permissions)
        => new(new(permissions.Role.Id, permissions.Role.RoleName), permissions.Permissions.Log);

    internal static PermissionAuditItem<ChannelPermissions>
        ConvertChannelsPermissions(this ServerPermissionsListEntry<ServerPermissions> permissions, int channelId)
    {
        // An index past the end of the list yields the default channel value instead of throwing.
        var channelPermissions = permissions.Permissions.Channels.ElementAtOrDefault(channelId);
        return new(new(permissions.Role.Id, permissions.Role.RoleName), channelPermissions);
    }

    internal static Permissions ToPermissions(IPermissions? p) => p is null ? default : new()
    {
        CanConnect = p.CanConnect,
        CanSetup = p.CanSetup,
        CanPlayArchive = p.CanPlayArchive,
        CanControl = p.CanControl
    };
}
