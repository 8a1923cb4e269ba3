/*
 * Links one role to a set of analytics server permissions for the server named by InternalId.
 */
using System;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Storage.Entities;

public class AnalyticsServerPermissionDTO
{
    public Guid RoleId { get; set; }
    public RoleDTO Role { get; set; }
    public Guid Id { get; set; }
    public string InternalId { get; set; } = string.Empty;
    public AnalyticsServerPermissions AnalyticsServerPermissions { get; set; }

    public static AnalyticsServerPermissionDTO Create(
        string internalId,
        AnalyticsServerPermissions analyticsServerPermissions,
        RoleDTO role)
    {
        // The role argument must not be null, and its Id is read at this moment, so an Id assigned
        // to the role later is not reflected in RoleId.
        return new() { InternalId = internalId, AnalyticsServerPermissions = analyticsServerPermissions, RoleId = role.Id, Role = role};
    }
}
