/*
 * Implements ILocalization by returning localized texts. Eleven members forward to ErrorsMessages
 * and four read Resource directly. Both paths end at the same Resource members, so a text changed
 * in the resources shows up through either.
 */
using TelreRex.Enterprise.Domain.Reporters;
using TelreRex.Enterprise.Localization.Properties;

namespace TelreRex.Enterprise.Localization.Reporters
{
  internal class Localization: ILocalization
  {
    public string NoServersRequestFound => ErrorsMessages.NoServersRequestFound;
    public string ChannelsListIsEmptyError => ErrorsMessages.ChannelsListIsEmptyError;
    public string FilterEmptyError => ErrorsMessages.FilterEmptyError;
    public string NullUserName => ErrorsMessages.NullUserName;
    public string UnsupportedTypeTemplate => ErrorsMessages.UnsupportedTypeTemplate;
    public string UserNotFound => ErrorsMessages.UserNotFound;
    public string DefaultChannelNameTemplate => ErrorsMessages.DefaultChannelNameTemplate;
    public string ServerNotFound => ErrorsMessages.ServerNotFound;
    public string RoleIsDeleted => ErrorsMessages.RoleIsDeleted;
    public string UnauthorizedError => ErrorsMessages.UnauthorizedError;
    public string EmptyObjectId => ErrorsMessages.EmptyObjectId;
    /// <summary>
    /// From here on the texts come straight from Resource. ForbiddenError also exists on
    /// ErrorsMessages, but reading it directly yields the same string.
    /// </summary>
    public string BadRequestError => Resource.BadRequestError;
    public string NotModified => Resource.NotModified;
    public string ForbiddenError => Resource.ForbiddenError;
    public string ServerDisconnected => Resource.ServerDisconnected;
  }
}
