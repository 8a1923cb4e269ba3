/*
 * Exposes localized message texts as static read-only properties. Each getter reads the matching
 * Resource member on every access and caches nothing, so callers get whatever Resource returns at
 * that moment. The Localization class forwards most of its members to these.
 */
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  public static class ErrorsMessages
  {
    public static string NoServersRequestFound => Resource.NoServersRequestFound;
    public static string ChannelsListIsEmptyError => Resource.ChannelsListIsEmptyError;
    public static string FilterEmptyError => Resource.FilterEmptyError;
    public static string NullUserName => Resource.NullUserName;
    public static string UnsupportedTypeTemplate => Resource.UnsupportedTypeTemplate;
    public static string UserNotFound => Resource.UserNotFound;
    public static string DefaultChannelNameTemplate => Resource.DefaultChannelNameTemplate;
    public static string ServerNotFound => Resource.ServerNotFound;
    public static string RoleIsDeleted => Resource.RoleIsDeleted;
    public static string UnauthorizedError => Resource.UnauthorizedError;
    /// <summary>
    /// The underscores in this name match the Resource member it reads, so renaming one alone
    /// breaks the build.
    /// </summary>
    public static string LdapConnection_creating_failed => Resource.LdapConnection_creating_failed;
    public static string ServiceNotFound => Resource.ServiceNotFound;
    public static string MissingBindRequiredValueAccessor => Resource.MissingBindRequiredValueAccessor;
    public static string SectionIsNull => Resource.SectionIsNull;
    public static string SectionIsWrong => Resource.SectionIsWrong;
    public static string EmptyObjectId => Resource.EmptyObjectId;
    public static string ForbiddenError => Resource.ForbiddenError;
  }
}
