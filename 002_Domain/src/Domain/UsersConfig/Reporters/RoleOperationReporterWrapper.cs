using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.UsersConfig;

/// <summary>
/// Reporter of one role's operation over a reporter of operations on several roles (RoleNotFound names the role)
/// </summary>
public sealed class RoleOperationReporterWrapper(RoleId roleId, IRolesOperationReporter reporter) : IRoleOperationReporter
{
    public void Dispose() { }
    public void RoleNotFound() => reporter.RoleNotFound(roleId);
    public void OperationCanceled() => reporter.OperationCanceled();
    public void NotImplemented(string operationDescription = "") => reporter.NotImplemented(operationDescription);
    public void UnknownError(Exception ex) => reporter.UnknownError(ex);
    public void UnsupportedType(Type type) => reporter.UnsupportedType(type);
    public void UnsupportedEnumValue(object value) => reporter.UnsupportedEnumValue(value);
    public void ConnectionClosed(Exception ex) => reporter.ConnectionClosed(ex);
    public void InsufficientAccessRights(Exception ex) => reporter.InsufficientAccessRights(ex);
    public void DatabaseIntegrityViolated(string message) => reporter.DatabaseIntegrityViolated(message);
}
