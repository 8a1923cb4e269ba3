/*
 * Exposes each web API message as a read-only string property, so an implementation supplies the
 * text in its language and callers only choose which message they need.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

/// <summary>
/// Локализованные сообщения web api
/// </summary>
public interface ILocalization
{
    string NoServersRequestFound { get; }
    string ChannelsListIsEmptyError { get; }
    string FilterEmptyError { get; }
    string NullUserName { get; }
    string UnsupportedTypeTemplate { get; }
    string UserNotFound { get; }
    string DefaultChannelNameTemplate { get; }
    string ServerNotFound { get; }
    string RoleIsDeleted { get; }
    string UnauthorizedError { get; }
    string EmptyObjectId { get; }
    string BadRequestError { get; }
    string NotModified { get; }
    string ForbiddenError { get; }
    string ServerDisconnected { get; }
}
