/*
 * Writes user actions through one WriteAsync overload per action type, so the overload is chosen
 * from the argument's static type. The eleven overloads cover failed logins, logins, logouts,
 * realtime and archive watching, exports, log requests, snapshots, camera rotation, raised events
 * and output pin switches. Every overload takes a common reporter and a cancellation token, and
 * returns a Task with no result.
 */
using TelreRex.Enterprise.Domain.Reporters;
using System.Threading;
using System.Threading.Tasks;

namespace TelreRex.Enterprise.Domain.UserActions;

public interface IUserActionsWriter
{
    Task WriteAsync(UserFailedToLoginAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserLoggedInAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserLoggedOutAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserWatchedChannelsInRealtimeAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserWatchedChannelsInArchiveAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserExportedChannelsAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserGotServersLogAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserTookSnapshotAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserRotatedCameraAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserRanEventAction action, ICommonReporter reporter, CancellationToken cancellationToken);
    Task WriteAsync(UserSwitchedOutPinAction action, ICommonReporter reporter, CancellationToken cancellationToken);
}
