/*
 * Adapts a reporter for many users to the single-user reporter interface, so a lookup of one user
 * can report through it. The user id given at construction is attached when the user is not found,
 * turning UserNotFound() into UserNotFound(userId). The decode-error reports and the general
 * failure reports pass through unchanged.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Отчеты операции над одним пользователем, переданные отчету операции над пользователями: UserNotFound() - UserNotFound(userId)
/// </summary>
public sealed class UserOperationReporterWrapper : IUserOperationReporter
{
    private readonly UserId _userId;
    private readonly IUsersOperationReporter _reporter;

    public UserOperationReporterWrapper(UserId userId, IUsersOperationReporter reporter)
    {
        _userId = userId;
        _reporter = reporter;
    }

    /// <summary>
    /// Empty, because the wrapped reporter belongs to the caller and stays usable after the wrapper
    /// is dropped.
    /// </summary>
    public void Dispose() { }
    public void UserNotFound() => _reporter.UserNotFound(_userId);
    public void DemoModeDataDetected() => _reporter.DemoModeDataDetected();
    public void KeyModeDataDetected() => _reporter.KeyModeDataDetected();
    public void UnknownEncodeMethod(int methodCode) => _reporter.UnknownEncodeMethod(methodCode);
    public void GuardantError(string error) => _reporter.GuardantError(error);
    public void OperationCanceled() => _reporter.OperationCanceled();
    public void NotImplemented(string operationDescription = "") => _reporter.NotImplemented(operationDescription);
    public void UnknownError(Exception ex) => _reporter.UnknownError(ex);
    public void UnsupportedType(Type type) => _reporter.UnsupportedType(type);
    public void UnsupportedEnumValue(object value) => _reporter.UnsupportedEnumValue(value);
    public void ConnectionClosed(Exception ex) => _reporter.ConnectionClosed(ex);
    public void InsufficientAccessRights(Exception ex) => _reporter.InsufficientAccessRights(ex);
    public void DatabaseIntegrityViolated(string message) => _reporter.DatabaseIntegrityViolated(message);
}
